/*
 * Serializable Vector3-typed property delegate; all behaviour comes from the generic base.
 */
using UnityEngine;

[System.Serializable]
public class Vector3PropertyDelegate : UnityPropertyDelegate<Vector3>{
}
