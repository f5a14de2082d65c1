/*
 * Serializable Vector2-typed property delegate; all behaviour comes from the generic base.
 */
using UnityEngine;

[System.Serializable]
public class Vector2PropertyDelegate : UnityPropertyDelegate<Vector2>{
}
