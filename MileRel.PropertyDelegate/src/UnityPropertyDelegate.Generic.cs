/*
 * Typed serializable wrapper. The base constructor's virtual CreateDelegate call lands in the
 * override here, so the inner delegate is a PropertyDelegate<T> and typed reads and writes avoid
 * the object-typed path. Every access first lets the base rebuild a lost binding.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Linq.Expressions;
using MileRel.PropertyDelegate;


[System.Serializable]
public class UnityPropertyDelegate<T> : UnityPropertyDelegate, IPropertyDelegate<T> {
    /// <summary>
    /// This cast depends on CreateDelegate having built a PropertyDelegate&lt;T&gt;.
    /// </summary>
    protected PropertyDelegate<T> TypedPropertyDelegate { get { return (PropertyDelegate<T>)propertyDelegate; } }

    #region constructors
    public UnityPropertyDelegate() : base() {}
    public UnityPropertyDelegate(UnityEngine.Object targetObj, MemberInfo memberInfo) : base(targetObj, memberInfo) {}
    public UnityPropertyDelegate(UnityEngine.Component targetObj, MemberInfo memberInfo) : base(targetObj, memberInfo) {}
    #endregion

    protected override IPropertyDelegate CreateDelegate() {
        return new PropertyDelegate<T>();
    }

    #region GetSet methods
    /// <summary>
    /// ValidateDelegate's result is ignored; if rebinding fails, the inner GetValue throws
    /// InvalidPropertyException.
    /// </summary>
    public virtual T GetValue() {
        ValidateDelegate();
        return TypedPropertyDelegate.GetValue();
    }
    public virtual void SetValue( T setVal ) {
        ValidateDelegate();
        TypedPropertyDelegate.SetValue(setVal);
    }
    #endregion

    public static new UnityPropertyDelegate<T> FromExpression<TObject>(
        TObject instance,
        Expression<Func<TObject, T>> propAccessExpression
    ) where TObject : UnityEngine.Object
    {
        MemberExpression memberExpression = propAccessExpression.Body as MemberExpression;
        if (null == memberExpression) {
            throw new ArgumentException( "Lambda must be a simple property or field access", "propAccessExpression" );
        }

        // A component goes to the Component constructor, so both the component and its GameObject
        // are recorded.
        var asComponent = instance as UnityEngine.Component;
        if(asComponent != null) {
            return new UnityPropertyDelegate<T>(asComponent, memberExpression.Member);
        }
        return new UnityPropertyDelegate<T>(instance, memberExpression.Member);
    }
}
