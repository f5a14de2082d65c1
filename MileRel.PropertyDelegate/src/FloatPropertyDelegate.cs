/// <summary>
/// Serializable float-typed property delegate; all behaviour comes from the generic base.
/// </summary>
[System.Serializable]
public class FloatPropertyDelegate : UnityPropertyDelegate<float>{
}
