/// <summary>
/// Serializable bool-typed property delegate; all behaviour comes from the generic base.
/// </summary>
[System.Serializable]
public class BoolPropertyDelegate : UnityPropertyDelegate<bool>{
}
