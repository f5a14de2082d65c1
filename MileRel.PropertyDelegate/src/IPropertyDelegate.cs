using System;
using System.Reflection;
using UnityEngine;
#if ODIN_INSPECTOR
using Sirenix.OdinInspector;
#endif


namespace MileRel.PropertyDelegate
{
    // Interface

    public interface IPropertyDelegate
    {
        Type ReflectedType {get;}
        global::PropertyDelegate.MemberType MemberInfoType {get;}
        MemberInfo MemberInfo {get;}
        object TargetObject {get;}
        bool IsDynamic {get;}
        bool IsStatic {get;}
        bool IsValid {get;}
        bool CanGet {get;}
        bool CanSet {get;}
        bool CanGetSet {get;}

        // Public Methods

        void SetTargetAndMember(object target, MemberInfo member);
        void SetTargetObject(object value);
        void SetMemberInfo(MemberInfo value);
        void ClearMethodInfo();
        object GetValue();
        void SetValue(object setVal);
    }

    public interface IPropertyDelegate<T> : IPropertyDelegate
    {
        T GetValue();
        void SetValue(T setVal);
    }
}
