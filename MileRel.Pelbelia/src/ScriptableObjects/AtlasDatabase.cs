/*
 * Serializable database of asset references to sprite atlases, with no added members.
 */
using System;
using UnityEngine;
using UnityEngine.U2D;
using MileRel.Pelbelia.Utility;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class AtlasDatabase : AssetReferenceDatabase<SpriteAtlas> { }
}
