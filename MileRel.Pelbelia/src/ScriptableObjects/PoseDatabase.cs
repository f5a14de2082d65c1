/*
 * Serializable database of asset references to GameObject assets, adding no members of its own.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MileRel.Pelbelia.Utility;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class PoseDatabase : AssetReferenceDatabase<GameObject> { }
}
