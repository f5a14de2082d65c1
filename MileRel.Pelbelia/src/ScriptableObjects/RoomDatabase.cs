/*
 * Keeps room prefabs as component asset references, plus two serialized maps filled through
 * AddRoom: room name to scene name, and scene name to that scene's room names. The nested RoomList
 * can instantiate all of its rooms in a coroutine, reports loading progress through session events
 * and passes the Room components to a callback. Both load overrides start an Addressables load of
 * the same assets before handing off to the base database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MileRel.Collections.Serializable;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MileRel.Pelbelia.Utility;
using MileRel.GameSession;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[Serializable]
	public sealed class RoomDatabase : ComponentAssetReferenceDatabase<Room>
	{
		private void AddRoom(Room room)
		{
			AddRoom(new RoomInfo(room.ConstantIdentifier, room.SceneName));
		}
		private void AddRoom(RoomInfo room)
		{
			var name = room.RoomName;
			// Adding a room again replaces its scene, but appends its name a second time to that
			// scene's list.
			RoomToSceneMap[name] = room.SceneName;

			if (!SceneToRoomsMap.TryGetValue(room.SceneName, out var roomNames))
				SceneToRoomsMap[room.SceneName] = roomNames = new RoomList(1);

			// RoomList is a struct, but the copy in roomNames shares its List with the map's
			// entry, so this Add changes the stored list.
			roomNames.Add(name);
		}

		[field: SerializeField]
		public SerializableDictionary<string, string> RoomToSceneMap { get; private set; } = new();
		[field: SerializeField]
		public SerializableDictionary<string, RoomList> SceneToRoomsMap { get; private set; } = new();

		public override void ReloadDatabase()
		{
			base.ReloadDatabase();
		}
		public override AsyncOperationHandle<GameObject> LoadAsset(string label, bool instantiate, Action<AsyncOperationHandle<GameObject>> onComplete)
		{
			Addressables.LoadAssetAsync<GameObject>(GetAsset(label));
			return base.LoadAsset(label, instantiate, onComplete);
		}
		public override AsyncOperationHandle<GameObject>[] LoadAllAssets(Action<AsyncOperationHandle<GameObject>> onObjectLoaded)
		{
			Addressables.LoadAssetsAsync<GameObject>(GetAllAssets(), null, Addressables.MergeMode.Union);
			return base.LoadAllAssets(onObjectLoaded);
		}

		[Serializable]
		public struct RoomList : IList<string>
		{
			[SerializeField] private List<string> values;

			public RoomList(int count)
			{
				values = new List<string>(count);
			}

			public IEnumerator InstantiateAllRooms(System.Action<Room[]> onRoomsLoaded = null)
			{
				// Every instantiation starts before any of them is awaited, so the rooms load side
				// by side.
				var asyncs = new AsyncOperationHandle<GameObject>[Count];

				for (int i = 0; i < Count; i++)
				{
					asyncs[i] = Addressables.InstantiateAsync(AssetManager.Instance.Rooms.AssetMap[this[i]]);
				}

				Room[] rooms = new Room[Count];

				for (var i = 0; i < asyncs.Length; i++)
				{
					while (!asyncs[i].IsDone)
					{
						// Reports 0.33 to 0.66: with 3 rooms, room 1 gives 0.33 + 1/3 * 0.33 =
						// 0.44.
						EventSystem.DispatchEvent(Game.GameSession, "Loading", new FloatEvent(0.33f + (float) i / asyncs.Length * 0.33f));
						yield return asyncs[i];
					}
					yield return null;

					float start = AssetManager.NumberOfAssetsLoading;

					while (AssetManager.AreAssetsLoading)
					{
						// Reports 0.67 to 1.0 from the loads finished since start: start 4 with 1
						// left gives 0.67 + 0.75 * 0.33 ≈ 0.92. When start is 0 the loop is never
						// entered, so this division never divides by zero.
						EventSystem.DispatchEvent(Game.GameSession, "Loading", new FloatEvent(0.67f + (start - AssetManager.NumberOfAssetsLoading) / start * 0.33f));
						yield return null;
					}

					// A null result leaves that slot null.
					rooms[i] = asyncs[i].Result?.GetComponentInChildren<Room>();
				}

				if (onRoomsLoaded is not null)
					onRoomsLoaded(rooms);
			}

			#region Implements IList

			public string this[int index]
			{
				get => values[index];
				set => values[index] = value;
			}
			/// <summary>
			/// A default RoomList has no list, so Count reads 0; the other members need a list made
			/// by the constructor or by deserialization.
			/// </summary>
			public int Count => values?.Count ?? 0;
			public bool IsReadOnly => ((IList<string>) values).IsReadOnly;
			public void Add(string item)
			{
				values.Add(item);
			}
			public void Clear()
			{
				values.Clear();
			}
			public bool Contains(string item)
			{
				return values.Contains(item);
			}
			public void CopyTo(string[] array, int arrayIndex)
			{
				values.CopyTo(array, arrayIndex);
			}
			public IEnumerator<string> GetEnumerator()
			{
				return values.GetEnumerator();
			}
			public int IndexOf(string item)
			{
				return values.IndexOf(item);
			}
			public void Insert(int index, string item)
			{
				values.Insert(index, item);
			}
			public bool Remove(string item)
			{
				return values.Remove(item);
			}
			public void RemoveAt(int index)
			{
				values.RemoveAt(index);
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return values.GetEnumerator();
			}

			#endregion
		}

		private struct RoomInfo
		{
			public string RoomName { get; private set; }
			public string SceneName { get; private set; }

			public RoomInfo(string roomName, string sceneName)
			{
				RoomName = roomName;
				SceneName = sceneName;
			}
		}
	}
}
