/*
 * Serializable int-typed property delegate; all behaviour comes from the generic base.
 */
using UnityEngine;

[System.Serializable]
public class IntPropertyDelegate : UnityPropertyDelegate<int>{
}
