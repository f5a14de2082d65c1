/*
 * Serializable database of asset references to music cues, adding no members of its own.
 */
using System;
using MileRel.Pelbelia.Utility;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class MusicCueDatabase : AssetReferenceDatabase<MusicCue> { }
}
