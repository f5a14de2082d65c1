/*
 * Wraps a reflected property or field of a target object as a getter/setter pair typed T.
 * SetMemberInfo checks the member against T and the current target. It binds a direct delegate
 * when a property accessor's type is exactly T, and otherwise falls back to
 * GetValueDynamic/SetValueDynamic, which use reflection and read MemberInfo and TargetObject at
 * call time. Fields always take that reflective path. SetTargetObject keeps the delegates
 * consistent when the target changes, and GetValue/SetValue throw InvalidPropertyException when
 * the matching delegate is absent.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using MileRel.PropertyDelegate;

/// <summary>
/// Object-typed form, and home of the MemberType enum that the generic class reports through
/// MemberInfoType.
/// </summary>
public class PropertyDelegate : PropertyDelegate<object> {
    [System.Serializable]
    public enum MemberType {
        /// <summary>
        /// None covers both "no member" and a member that is neither a property nor a field.
        /// </summary>
        None, Property, Field
    }
}

/// <summary>
/// State is the two delegates plus MemberInfo and TargetObject. CanGet/CanSet look only at the
/// delegates and IsValid only at MemberInfo, so a delegate built from the Func/Action constructor
/// can get and set yet report IsValid false.
/// </summary>
public class PropertyDelegate<T> : IPropertyDelegate<T>, IPropertyDelegate {
    // Delegate getting & setting methods
    private Func<T> getMethod;
    private Action<T> setMethod;

    // The associated type of the method.
    public Type ReflectedType { get { return typeof(T); } }
    /// <summary>
    /// Computed from MemberInfo's runtime kind on every read, so the reflective paths follow
    /// whatever MemberInfo holds at call time.
    /// </summary>
    public PropertyDelegate.MemberType MemberInfoType {
        get {
            if(MemberInfo == null) return PropertyDelegate.MemberType.None;
            if(MemberInfo is PropertyInfo) return PropertyDelegate.MemberType.Property;
            if(MemberInfo is FieldInfo)    return PropertyDelegate.MemberType.Field;
            return PropertyDelegate.MemberType.None;
        }
    }
    /// <summary>
    /// Stored by SetMemberInfo only after validation passes, and reset to null by ClearMethodInfo.
    /// </summary>
    public MemberInfo MemberInfo { get; protected set; }
    /// <summary>
    /// Null while a static accessor is bound, because ValidateMemberInfo clears it for static
    /// members.
    /// </summary>
    public object     TargetObject { get; protected set; }


    // Dynamically typed delegate is true.
    // Static typed delegate is false.
    public bool IsDynamic {
        get {
            // Delegate equality compares target and method, so this is true only when a delegate
            // points at this instance's own reflective method. Bound accessors and
            // constructor-supplied delegates report false.
            return getMethod == GetValueDynamic || setMethod == SetValueDynamic;
        }
    }
    // True if all of the methods used are static type.
    public bool IsStatic {
        get {
            // Checks the getter first and uses the setter only when there is no getter. The
            // reflective methods are instance methods, so a dynamic delegate reports false.
            return getMethod != null ? getMethod.Method.IsStatic
                    : (setMethod != null && setMethod.Method.IsStatic);
        }
    }

    // Dynamically replace the target object that will be get/set when 
    // calling PropertyDelegate.getValue(), PropertyDelegate.setValue(T) 
    // or PropertyDelegate.Value.
    public void SetTargetAndMember(object target, MemberInfo member)
    {        
        // The target goes first so the member is validated and bound against the new target, not
        // the previous one.
        SetTargetObject(target);
        SetMemberInfo(member);
    }
    public void SetTargetObject(object target)
    {        
        // Reference comparison; passing the current target again skips all rebinding.
        if(TargetObject == target) return;

        if(target != null) {
            // A delegate over a static accessor is cleared when any non-null target is passed.
            if(IsStatic) {
                ClearMethodInfo();
            }
            else if(MemberInfo != null) {
                Type targetType = target.GetType();
                // The member must be reachable from the new target: its declaring type must equal
                // or be a base of the target's runtime type. Otherwise everything is cleared.
                if(MemberInfo.DeclaringType.IsAssignableFrom(targetType)){
                    // Bound delegates are tied to the old instance, so a property on the exact
                    // declaring type is rebound to the new one, which is set first for that.
                    if(MemberInfo.DeclaringType == targetType) {
                        // Fields need nothing here, because their reflective delegates read
                        // TargetObject, which is assigned at the end of this method.
                        if(MemberInfoType == PropertyDelegate.MemberType.Property) {
                            TargetObject = target;
                            SetMemberInfo( MemberInfo );
                        }
                    }
                    else {
                        // For a target of a derived type the existing delegates are swapped for
                        // the reflective ones. Each direction is kept only if it was already
                        // available.
                        if(getMethod != null)
                            getMethod = GetValueDynamic;
                        if(setMethod != null)
                            setMethod = SetValueDynamic;
                    }
                }
                else {
                    ClearMethodInfo();
                }
            }
        }
        else {
            // A null target clears the member too, including a static one.
            ClearMethodInfo();
        }

        // Reached after a clear as well, so the target is kept even when the member was dropped.
        TargetObject = target;
    }

    // Sets the PropertyInfo and MemberInfo
    public void SetMemberInfo(MemberInfo value)
    {        
        // A null member falls through to the clear at the end.
        if(value != null)
        {
            MethodInfo value_methodInfo = null;
            Type thisType = typeof(T);

            // PROPERTY
            if(value is PropertyInfo) 
            {
                PropertyInfo value_propInfo = (PropertyInfo)value;

                // GETTER
                value_methodInfo = value_propInfo.GetGetMethod();
                // GetGetMethod with no arguments returns only a public getter, so a property
                // without one is treated as not gettable.
                if(value_methodInfo != null) 
                {
                    // Check to see if the given methodinfo is compatible
                    if(!ValidateMemberInfo(value, value_methodInfo.IsStatic)) {
                        // ValidateMemberInfo has already cleared everything on failure. For a
                        // static getter it has also nulled TargetObject, so the delegate below
                        // binds without an instance.
                        return;
                    }

                    // Check to see if the generatic class type is assignable to the return value
                    if(!thisType.IsAssignableFrom( value_methodInfo.ReturnType )) {
                        // The getter's return type must be T or derive from it. For example, T =
                        // object with an int property passes, while T = float with an int property
                        // fails and clears the member.
                        if(getMethod != null) {
                            UnityEngine.Debug.LogError(
                                "Getter " + value_methodInfo.Name + 
                                " has return type of " + value_methodInfo.ReturnType.Name + 
                                " when type " + thisType.Name + " was expected."
                            );
                        }
                        ClearMethodInfo(); return;
                    }

                    // Only an exact type match gets a direct bound delegate. Anything else, such
                    // as int for T = object, is read through reflection and cast on return.
                    if(value_methodInfo.ReturnType != thisType) {
                        // Use the dynamic get value
                        getMethod = GetValueDynamic;
                    }
                    else {
                        // Bound to the current TargetObject, which is why SetTargetObject rebinds
                        // properties when the target changes.
                        getMethod = (Func<T>)Delegate.CreateDelegate( typeof(Func<T>), TargetObject, value_methodInfo );
                    }
                }
                else {
                    // No public getter: CanGet becomes false, but the member can still end up
                    // valid if it has a setter.
                    getMethod = null;
                }

                // SETTER
                value_methodInfo = value_propInfo.GetSetMethod();
                // The setter checks mirror the getter's. A failed setter check also discards the
                // getter just built, since ClearMethodInfo drops both.
                if(value_methodInfo != null) 
                {
                    // Check to see if the given methodinfo is compatible
                    if(!ValidateMemberInfo(value, value_methodInfo.IsStatic)) {
                        return;
                    }

                    // Check to see if the parameter is compatible
                    Type paramType = value_methodInfo.GetParameters()[0].ParameterType;
                    // The parameter must be T or derive from it. When it derives, SetValueDynamic
                    // converts the argument to the member's type before writing.
                    if(!thisType.IsAssignableFrom( paramType )) {
                        if(setMethod != null) {
                            UnityEngine.Debug.LogErrorFormat(
                                string.Format("Setter {0} takes in an argument of type {1} when type {2} was expected.", 
                                    value_methodInfo.Name, value_methodInfo.GetParameters()[0].ParameterType, thisType.Name
                                )
                            );
                        }
                        ClearMethodInfo(); return;
                    }

                    if(paramType != thisType) {
                        // Use the dynamic set value
                        setMethod = SetValueDynamic;
                    }
                    else {
                        setMethod = (Action<T>)Delegate.CreateDelegate( typeof(Action<T>), TargetObject, value_methodInfo );
                    }
                }
                else {
                    // No public setter: CanSet becomes false while a getter may remain.
                    setMethod = null;
                }
            }
            // FIELD
            else if(value is FieldInfo) {
                // Fields have no accessor methods, so both directions go through FieldInfo at call
                // time. The target is not checked here, so a null or mismatched target for an
                // instance field shows up only when the value is read or written.
                getMethod = GetValueDynamic;
                setMethod = SetValueDynamic;
            }
            else {
                // Any other member kind, such as a method or event, is rejected.
                UnityEngine.Debug.LogError("MemberInfo " + value.Name + " is not of type PropertyInfo or of type FieldInfo.");
                ClearMethodInfo();
                return;
            }

            // Assigned last, so during the checks above MemberInfo still holds the previous
            // member.
            MemberInfo = value;
            return;
        }

        ClearMethodInfo();
    }

    /// <summary>
    /// Leaves TargetObject untouched, so a later SetMemberInfo can bind against it.
    /// </summary>
    public void ClearMethodInfo() {
        getMethod = null;
        setMethod = null;
        MemberInfo = null;
    }

    // CanGet is true if a getter has been defined for this delegate.
    public bool CanGet { get{ return getMethod != null; } }
    // CanSet is true if a setter has been defined for this delegate.
    public bool CanSet { get{ return setMethod != null; } }
    // CanGetSet is true if both a setter and a getter has been defined for this delegate.
    public bool CanGetSet { get{ return CanGet && CanSet; } }

    // Is Valid is true if the propertyinfo or fieldinfo exists.
    public bool IsValid {
        get {
            return MemberInfoType != PropertyDelegate.MemberType.None;
        }
    }


    // Constructors
    public PropertyDelegate() { }
    /// <summary>
    /// Stores the target before the member is validated against it.
    /// </summary>
    public PropertyDelegate(object targetObj, MemberInfo info) {
        SetTargetAndMember(targetObj, info);
    }
    /// <summary>
    /// Wraps arbitrary delegates with no member. SetTargetObject(null) clears them, and so does any
    /// target while IsStatic is true.
    /// </summary>
    public PropertyDelegate( Func<T> getMethod, Action<T> setMethod ) {
        this.getMethod  = getMethod;
        this.setMethod  = setMethod;
    }
    
    public static PropertyDelegate<T> FromExpression<TObject>(
        TObject instance,
        Expression<Func<TObject, T>> propAccessExpression
    ) {
        // Only a bare member access is accepted. x => x.Speed works; x => x.Speed * 2 throws, and
        // so does an int property read with T = object, because boxing wraps the access in a
        // Convert node.
        MemberExpression memberExpression = propAccessExpression.Body as MemberExpression;
        if (null == memberExpression) {
            throw new ArgumentException( "Lambda must be a simple property or value access", "propAccessExpression" );
        }
        // For a chain such as x => x.Child.Name only the last member, Name, is taken, and it is
        // validated against instance itself.
        return new PropertyDelegate<T>(instance, memberExpression.Member);
    }


    /// <summary>
    /// For an instance member this logs, clears and returns false when there is no target or the
    /// target's type does not inherit the declaring type. For a static member it nulls TargetObject
    /// as a side effect and passes.
    /// </summary>
    private bool ValidateMemberInfo(MemberInfo info, bool isStatic) {
        if(!isStatic) {
            if(TargetObject == null) {
                UnityEngine.Debug.LogError("Member " + info.Name + " is not static but target object is null!");
                ClearMethodInfo();
                return false;
            }

            // Check if we can give the MethodInfo to the current target
            if(!info.DeclaringType.IsAssignableFrom(TargetObject.GetType())) {
                UnityEngine.Debug.LogError(
                    "Member " + info.Name + " is not declared on type " + TargetObject.GetType().Name + "."
                );

                ClearMethodInfo();
                return false;
            }
        }
        else {
            TargetObject = null;
        }

        return true;
    }
    
    /// <summary>
    /// Converts to the member's own type (from GetReturnType), not to T. With T = object over an
    /// int property, the string "5" is not assignable to int, so Convert.ChangeType yields 5; a
    /// boxed int passes through unchanged, and null stays null.
    /// </summary>
    private object ConvertToThisType(object val) {
        if(val != null) {
            Type convertType = val.GetType();
            Type thisType = GetReturnType(MemberInfo);
            // Check if we need to convert it 
            if(convertType != thisType && !thisType.IsAssignableFrom(convertType)) {
                // Throws, for example InvalidCastException or FormatException, when no
                // IConvertible conversion applies.
                val = Convert.ChangeType(val, thisType );
            }
        }
        return val;
    }

    /// <summary>
    /// ConvertToThisType only ever passes a property or field here, since SetMemberInfo stores no
    /// other kind. The result is null for a member of none of the four kinds.
    /// </summary>
    private static System.Type GetReturnType(System.Reflection.MemberInfo memberInfo)
    {
        FieldInfo   memberInfoAsField    = memberInfo as FieldInfo;
        if (memberInfoAsField    != null) return memberInfoAsField   .FieldType;

        PropertyInfo memberInfoAsProperty = memberInfo as PropertyInfo;
        if (memberInfoAsProperty != null) return memberInfoAsProperty.PropertyType;

        MethodInfo   memberInfoAsMethod   = memberInfo as MethodInfo;
        if (memberInfoAsMethod   != null) return memberInfoAsMethod  .ReturnType;

        EventInfo    memberInfoAsEvent    = memberInfo as EventInfo;
        if (memberInfoAsEvent    != null) return memberInfoAsEvent   .EventHandlerType;

        return null;
    }

    #region GetSet methods
    /// <summary>
    /// Reads through reflection against the current TargetObject and MemberInfo. The cast to T
    /// throws if the stored value is not a T.
    /// </summary>
    public T GetValueDynamic() {
        switch(MemberInfoType) {
            case PropertyDelegate.MemberType.Property: 
                return (T)((PropertyInfo)MemberInfo).GetValue( TargetObject);
            case PropertyDelegate.MemberType.Field:    
                return (T)((FieldInfo)   MemberInfo).GetValue( TargetObject);
            default:
                throw new InvalidPropertyException("Cannot get empty Property.");
        }
    }
    public void SetValueDynamic(T val) {
        if(MemberInfoType == PropertyDelegate.MemberType.None) {
            throw new InvalidPropertyException("Cannot get empty Property.");
        }
        // Converted before the write, so a member whose type derives from T receives a value of
        // its own type.
        object value = ConvertToThisType(val);
        switch(MemberInfoType) {
            case PropertyDelegate.MemberType.Property: 
                ((PropertyInfo)MemberInfo).SetValue( TargetObject, value); break;
            case PropertyDelegate.MemberType.Field: 
                ((FieldInfo)   MemberInfo).SetValue( TargetObject, value); break;
            default:
                throw new InvalidPropertyException("Cannot get empty Property.");
        }
    }
    public T GetValue() {
        // Both delegates null means no member at all; only the getter null means a write-only
        // member.
        if(getMethod == null){
            if(setMethod == null) {
                throw new InvalidPropertyException("Attemped to get empty property.");
            }
            throw new InvalidPropertyException("Attemped to get non-gettable property.");
        }
        return getMethod.Invoke();
    }
    public void SetValue(T setVal) {
        if(setMethod == null){
            if(getMethod == null) {
                throw new InvalidPropertyException("Attemped to get empty property.");
            }
            throw new InvalidPropertyException("Attemped to set non-settable property.");
        }
        setMethod.Invoke(setVal);
    }

    /// <summary>
    /// Value-type results are boxed for the untyped interface.
    /// </summary>
    object IPropertyDelegate.GetValue() {
        return this.GetValue();
    }

    void IPropertyDelegate.SetValue(object setVal) {
        // The cast throws when setVal is not a T, including null for a value-type T.
        this.SetValue( (T) setVal);
    }
    #endregion
}
