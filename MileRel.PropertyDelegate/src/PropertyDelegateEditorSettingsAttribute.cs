/*
 * A Unity PropertyAttribute for fields and properties that carries member-listing settings: which
 * member kinds to show, binding flags, a filter mode and a set of types.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;


[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class PropertyDelegateEditorSettingsAttribute : PropertyAttribute {
    [System.Serializable]
    public enum FilterMode {
        NoTypesInList,      
        OnlyTypesInList
    };
    public const BindingFlags c_defaultBindFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    public bool showProperties = true;
    public bool showFields = false;
    public bool showBaseTypes = false;
    public FilterMode filterMode = FilterMode.NoTypesInList;
    public BindingFlags memberBindFlags = c_defaultBindFlags;
    public HashSet<Type> typeSet;

    /// <summary>
    /// The given types go into a set, so duplicates collapse; with no arguments the set is empty.
    /// </summary>
    public PropertyDelegateEditorSettingsAttribute(params Type[] types) {
        typeSet = new HashSet<Type>( types );
    }
 }
