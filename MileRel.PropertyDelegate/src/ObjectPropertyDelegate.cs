/// <summary>
/// Serializable UnityEngine.Object-typed property delegate; all behaviour comes from the generic
/// base.
/// </summary>
[System.Serializable]
public class ObjectPropertyDelegate : UnityPropertyDelegate<UnityEngine.Object>{
}
