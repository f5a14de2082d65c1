/// <summary>
/// Serializable string-typed property delegate; all behaviour comes from the generic base.
/// </summary>
[System.Serializable]
public class StringPropertyDelegate : UnityPropertyDelegate<string>{
}
