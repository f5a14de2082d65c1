/*
 * Serializable database of asset references to text assets, adding no members of its own.
 */
using System;
using UnityEngine;
using MileRel.Pelbelia.Utility;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class TextAssetDatabase : AssetReferenceDatabase<TextAsset> { }
}
