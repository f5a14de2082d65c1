/*
 * Serializable Vector4-typed property delegate; all behaviour comes from the generic base.
 */
using UnityEngine;

[System.Serializable]
public class Vector4PropertyDelegate : UnityPropertyDelegate<Vector4>{
}
