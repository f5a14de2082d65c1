/*
 * Lets a property delegate survive Unity serialization. Only the target object, the component when
 * the target is one, the target kind and the member's name are serialized. The reflected binding
 * in propertyDelegate is rebuilt from these in OnAfterDeserialize, and again whenever
 * ValidateDelegate finds it invalid. The public setters update both the serialized fields and the
 * inner delegate, and clear the stored name when the inner delegate ends up invalid. Subclasses
 * pick the inner delegate's type by overriding CreateDelegate, which the constructor calls.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using MileRel.PropertyDelegate;


[System.Serializable]
public class UnityPropertyDelegate : ISerializationCallbackReceiver, IPropertyDelegate, IPropertyDelegate<object> {
    [System.Serializable]
    public enum TargetObjectType {
        None, Object, Component
    }
    /// <summary>
    /// GetPropInfo looks the member up again by this name; an empty name means there is nothing to
    /// rebind.
    /// </summary>
    [SerializeField]
    protected string memberName = string.Empty;
        
    /// <summary>
    /// Selects which of the two object fields GetPropInfo and TargetObject use.
    /// </summary>
    [SerializeField]
    protected TargetObjectType targetType;
    /// <summary>
    /// For a component target this holds the component's GameObject, not the component itself.
    /// </summary>
    [SerializeField]
    protected UnityEngine.Object targetUnityObject;
    [SerializeField]
    protected UnityEngine.Component targetComponent;

    /// <summary>
    /// Not serialized; after deserialization it is empty until GetPropInfo rebuilds it.
    /// </summary>
    protected IPropertyDelegate propertyDelegate;


    public Type                  ReflectedType  { get{ return propertyDelegate.ReflectedType; } }
    public TargetObjectType      TargetType     { get{ return targetType; } protected set{targetType = value;} }
    public PropertyDelegate.MemberType MemberInfoType { get{ return propertyDelegate.MemberInfoType; } }

    public UnityEngine.Object    TargetUnityObject { get{ return targetUnityObject; } protected set{ targetUnityObject = value; } }
    public UnityEngine.Component TargetComponent   { get{ return targetComponent; }   protected set{ targetComponent = value; } }
    public string                MemberName        { get{ return memberName; }        protected set{ memberName =  value;} }

    object       IPropertyDelegate.TargetObject { 
        get{ 
            return propertyDelegate.TargetObject;
        } 
    }
    /// <summary>
    /// Unity-side target chosen by targetType; the explicit interface member above returns the
    /// inner delegate's target instead.
    /// </summary>
    public UnityEngine.Object    TargetObject { 
        get{ 
            if(targetType == TargetObjectType.Component) return TargetComponent;
            return TargetUnityObject;
        } 
    }
    public MemberInfo            MemberInfo  { get{ return propertyDelegate.MemberInfo;} }


    // Dynamically typed delegate is true.
    // Static typed delegate is false.
    public bool IsDynamic  { get{ return propertyDelegate.IsDynamic;  }  }
    // True if property is valid
    public bool IsValid    { get{ return propertyDelegate.IsValid;    }  }
    // True if all of the methods used are static type.
    public bool IsStatic   { get{ return propertyDelegate.IsStatic;   }  }


    // CanGet is true if a getter has been defined for this delegate.
    public bool CanGet { get{ return propertyDelegate.CanGet; } }
    // CanSet is true if a setter has been defined for this delegate.
    public bool CanSet { get{ return propertyDelegate.CanSet; } }
    // CanGetSet is true if both a setter and a getter has been defined for this delegate.
    public bool CanGetSet { get{ return propertyDelegate.CanGetSet; } }




    // Constructors
    // Create a property delegate
    public UnityPropertyDelegate() 
    {   
        // Virtual call from the constructor, so a subclass's override runs before that subclass's
        // constructor body.
        propertyDelegate = CreateDelegate();
    }
    public UnityPropertyDelegate(UnityEngine.Object targetObj, MemberInfo memberInfo) : this() {
        SetTargetAndMember(targetObj, TargetObjectType.Object, memberInfo);
    }
    public UnityPropertyDelegate(UnityEngine.Component targetObj, MemberInfo memberInfo) : this() {
        SetTargetAndMember(targetObj, TargetObjectType.Component, memberInfo);
    }

    protected virtual IPropertyDelegate CreateDelegate() {
        return new PropertyDelegate();
    }

    // Reset class
    public void Clear() {
        // Unlike ClearMethodInfo, this also drops the Unity object.
        targetUnityObject = null;
        ClearMethodInfo();
    }
    public void ClearMethodInfo() {
        targetType    = TargetObjectType.None;
        targetComponent = null;
        memberName = string.Empty;
        // The inner delegate keeps its own target object.
        propertyDelegate.ClearMethodInfo();
    }

    // Dynamically replace the target object that will be get/set when 
    // calling PropertyDelegate.getValue(), PropertyDelegate.setValue(T) 
    // or PropertyDelegate.Value.
    public virtual void SetTargetObject(UnityEngine.Object obj, TargetObjectType target) {
        
        // !obj uses Unity's null check, so a destroyed object also clears everything.
        if(!obj || target == TargetObjectType.None) {Clear(); return;}

        UnityEngine.Component comp = obj as UnityEngine.Component;
        // Only an actual Component with the Component target kind stores the component separately.
        // With the Object kind, obj is stored as given even if it is a component.
        if(comp && target == TargetObjectType.Component){
            targetUnityObject   = comp.gameObject;
            targetComponent            = comp;
            targetType             = target;
        }
        else {
            targetUnityObject   = obj;
            targetComponent            = null;
            targetType             = target;
        }
        ((IPropertyDelegate)this).SetTargetObject( obj );
        // The inner delegate may have dropped its member while switching to obj, so the stored
        // name is cleared to match.
        if(!propertyDelegate.IsValid) {
            memberName = string.Empty;
        }
    }

    public void SetMemberInfo(MemberInfo value)
    {
        propertyDelegate.SetMemberInfo(value);
        // On failure ClearMethodInfo also resets targetType and targetComponent, leaving only
        // targetUnityObject.
        if(propertyDelegate.IsValid) {
            memberName = value.Name;
        }
        else {
            ClearMethodInfo();
        }
    }

    private void SetTargetAndMember(UnityEngine.Object target, TargetObjectType targetType, MemberInfo member)
    {
        // Target first, so the member is validated against the new target.
        SetTargetObject(target, targetType);
        SetMemberInfo(member);
    }

    /// <summary>
    /// Unity calls this after it writes the serialized fields, so the binding is rebuilt before
    /// first use.
    /// </summary>
    public virtual void OnAfterDeserialize() {
        // Get the property info from the cached type if it exists
        GetPropInfo();
    }

    private void GetPropInfo() {
        // Using the fields assign the target object
        switch(targetType) {
            case TargetObjectType.Component:
                ((IPropertyDelegate)this).SetTargetObject( targetComponent ); 
                break;
            
            case TargetObjectType.Object:
                ((IPropertyDelegate)this).SetTargetObject( targetUnityObject );
                break;
        }

        // The null-conditional checks the reference only, not Unity's destroyed-object equality.
        Type reflectedType =  ((object)TargetObject)?.GetType();
        if( reflectedType != null && !string.IsNullOrEmpty(memberName) ) {
            // GetMember with only a name returns public instance and static members, and
            // FirstOrDefault takes the first, such as the first of several overloads. No match
            // passes null, which clears via SetMemberInfo.
            var currentMember = reflectedType.GetMember( memberName )?.FirstOrDefault();
            SetMemberInfo( currentMember );
            return;
        }

        // We don't want to clear the unity object if we did not find our target.
        if(targetType == TargetObjectType.Component) {
            ClearMethodInfo();
        }
    }

    /// <summary>
    /// These explicit members forward to the inner delegate only and leave the serialized fields as
    /// they are, unlike the public setters.
    /// </summary>
    void IPropertyDelegate.SetTargetAndMember(object target, MemberInfo member)
    {
        propertyDelegate.SetTargetAndMember(target, member);
    }

    void IPropertyDelegate.SetTargetObject(object value) {
        propertyDelegate.SetTargetObject(value);
    }

    /// <summary>
    /// Nothing to prepare, because the public setters keep the serialized fields current.
    /// </summary>
    public virtual void OnBeforeSerialize() {}

    #region GetSet methods
    public object GetValue() {
        ValidateDelegate();
        return propertyDelegate.GetValue();
    }
    public void SetValue( object setVal ) {
        ValidateDelegate();
        propertyDelegate.SetValue(setVal);
    }

    /// <summary>
    /// Lazy rebind: every access while the inner delegate is invalid reruns GetPropInfo, and the
    /// result reports whether that worked.
    /// </summary>
    protected bool ValidateDelegate() {
        if(propertyDelegate.IsValid == false) {
            GetPropInfo();
            return propertyDelegate.IsValid;
        }
        return true;
    }
    /// <summary>
    /// Forwards to the typed class, so callers can write UnityPropertyDelegate.FromExpression(obj,
    /// o =&gt; o.Speed) and have T inferred.
    /// </summary>
    public static UnityPropertyDelegate<T> FromExpression<TObject, T>(
        TObject instance,
        Expression<Func<TObject, T>> propAccessExpression
    ) where TObject : UnityEngine.Object
    {
        return UnityPropertyDelegate<T>.FromExpression(instance, propAccessExpression);
    }
    #endregion
}
