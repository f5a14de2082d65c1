using UnityEngine;
#if ODIN_INSPECTOR
using Sirenix.OdinInspector;
#endif


namespace MileRel.PropertyDelegate
{
    public interface IValueRef
    {
        object Value {get; set;}
        IPropertyDelegate Reference {get; set;}

        // Public Methods

        object GetValue();
        void SetValue(object obj);
    }

    public interface IValueRef<T> : IValueRef
    {
        new T Value {get; set;}
        new IPropertyDelegate<T> Reference {get; set;}

        // Public Methods

        new T GetValue();
        void SetValue(T obj);
    }
}
