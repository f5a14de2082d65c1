/*
 * A serializable slot that either holds a value of its own or forwards to a property delegate, as
 * chosen by valRefType. GetValue, SetValue and the implicit conversion to T go to whichever is
 * active and leave the other untouched. The closing classes fix T and the matching delegate type
 * for each supported kind.
 */
using UnityEngine;
using MileRel.PropertyDelegate;

[System.Serializable]
public class ValueRef<T, PropDelT> : IValueRef<T> where PropDelT : IPropertyDelegate<T>{
    /// <summary>
    /// Defaults to Val, the enum's first member, so a new instance holds a value until it is
    /// switched.
    /// </summary>
    [SerializeField, HideInInspector]
    private ValRefType valRefType;
    /// <summary>
    /// Kept while in reference mode, so switching back restores it.
    /// </summary>
    [SerializeField, HideInInspector]
    private T value;
    [SerializeField, HideInInspector]
    public PropDelT reference;


    [System.Serializable]
    private enum ValRefType {
        Val, Ref
    }
    private string TypeName {get{ return typeof(T).Name; } }
    
    /// <summary>
    /// IsValue and IsReference are always opposite; setting either one to false selects the other
    /// mode.
    /// </summary>
    public bool IsValue { 
        get{ return valRefType == ValRefType.Val; } 
        set{ valRefType = value ? ValRefType.Val : ValRefType.Ref; }
    }
    public bool IsReference { 
        get{ return valRefType == ValRefType.Ref; }
        set{ valRefType = value ? ValRefType.Ref : ValRefType.Val; }
    }
    /// <summary>
    /// Value and Reference read and write the stored fields whatever the mode; GetValue and
    /// SetValue are the mode-aware pair.
    /// </summary>
    public T Value { 
        get{ return value; }
        set{this.value = value;}
    }
    public PropDelT Reference {
        get{ return reference; }
        set{ reference = value; }
    }
    object IValueRef.Value {
        get{
            return Value;
        }
        set{
            // This cast and those in the Reference setters below throw when the object is not of
            // the expected type.
            Value = (T)value;
        }
    }
    IPropertyDelegate IValueRef.Reference {
        get{
            return Reference;
        }
        set{
            Reference = (PropDelT)value;
        }
    }
    IPropertyDelegate<T> IValueRef<T>.Reference {
        get{
            return Reference;
        }
        set{
            Reference = (PropDelT)value;
        }
    }


    public void ToggleType() {
        IsValue = !IsValue;
    }
    /// <summary>
    /// Goes through GetValue, so in reference mode every conversion calls into the delegate.
    /// </summary>
    public static implicit operator T(ValueRef<T, PropDelT> rhs) {
      return rhs.GetValue();
    }
    public T GetValue() {
        // In reference mode the delegate is used on every call. For the closed classes below, it
        // first tries to rebind from its serialized fields and throws InvalidPropertyException if
        // that fails.
        return IsValue ? value : reference.GetValue();
    }
    public void SetValue(T val) {
        if(IsValue) {
            value = val;
        }
        else {
            reference.SetValue(val);
        }
    }
    object IValueRef.GetValue() {
        return GetValue();
    }
    void IValueRef.SetValue(object obj) {
        SetValue((T)obj);
    }
}

/// <summary>
/// Closed, non-generic pairings of each supported type with its delegate class.
/// </summary>
[System.Serializable]
public class IntValueRef : ValueRef<int, IntPropertyDelegate>{}

[System.Serializable]
public class FloatValueRef : ValueRef<float, FloatPropertyDelegate>{}

[System.Serializable]
public class BoolValueRef : ValueRef<bool, BoolPropertyDelegate>{}

[System.Serializable]
public class StringValueRef : ValueRef<string, StringPropertyDelegate>{}

[System.Serializable]
public class ColorValueRef : ValueRef<Color, ColorPropertyDelegate>{}

[System.Serializable]
public class Vector2ValueRef : ValueRef<Vector2, Vector2PropertyDelegate>{}

[System.Serializable]
public class Vector3ValueRef : ValueRef<Vector3, Vector3PropertyDelegate>{}

[System.Serializable]
public class Vector4ValueRef : ValueRef<Vector4, Vector4PropertyDelegate>{}

[System.Serializable]
public class RectValueRef : ValueRef<Rect, RectPropertyDelegate>{}

[System.Serializable]
public class GameObjectValueRef : ValueRef<GameObject, GameObjectPropertyDelegate>{}

[System.Serializable]
public class ObjectValueRef : ValueRef<UnityEngine.Object, ObjectPropertyDelegate>{}
