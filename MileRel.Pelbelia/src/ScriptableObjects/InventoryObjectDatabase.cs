/*
 * Adds to the inventory object database a serialized map from item name to a small meta record. A
 * display name can then be read from the map without touching the object asset.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using MileRel.Pelbelia.Utility;
using MileRel.Collections.Serializable;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class InventoryObjectDatabase : AssetReferenceDatabase<InventoryObject>
	{
		[SerializeField] private SerializableDictionary<string, InventoryObjectMetaInfo> NameToMetaInfo = new ();

		[Serializable]
		private struct InventoryObjectMetaInfo
		{
			public string DisplayName;

			public InventoryObjectMetaInfo(InventoryObject obj)
			{
				// A null object gives an empty display name instead of failing.
				DisplayName = obj == null ? string.Empty : obj.DisplayName;
			}
		}

		public string GetItemDisplayName(string itemName)
		{
			NameToMetaInfo.TryGetValue(itemName, out var info);
			return info.DisplayName;
		}

		public override bool OnProcessObject(ProcessObjectInfo objectInfo)
		{
			return base.OnProcessObject(objectInfo);
		}
	}
}
