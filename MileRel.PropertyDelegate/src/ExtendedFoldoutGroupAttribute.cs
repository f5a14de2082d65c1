/*
 * Extends Odin Inspector's foldout-group attribute with an IgnoreSingleLineChildren flag and
 * allows several on one target. Both constructors pass the group name, expansion state and order
 * straight to the base.
 */
using System;
using Sirenix.OdinInspector;

[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public class ExtendedFoldoutGroupAttribute : Sirenix.OdinInspector.FoldoutGroupAttribute {
    public bool IgnoreSingleLineChildren { get; set; }
  
    public ExtendedFoldoutGroupAttribute(string groupName, int order = 0) : base(groupName, order){

    }

    public ExtendedFoldoutGroupAttribute(string groupName, bool expanded, int order = 0) : base(groupName, expanded, order){

    }
}
