/// <summary>
/// Serializable GameObject-typed property delegate; all behaviour comes from the generic base.
/// </summary>
[System.Serializable]
public class GameObjectPropertyDelegate : UnityPropertyDelegate<UnityEngine.GameObject>{
}
