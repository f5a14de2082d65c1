/*
 * A scene node where the pose system places a character; it registers with PoseManager while
 * enabled, prepares each character instance before placement and records its state afterwards.
 * Dialogue nodes move the character to the root on the character layer and keep it across loads,
 * while room nodes parent it, match the node's layer and set up item-use dialogue, outline and
 * collider. After a room node gets a character, its info is stored, and when a dialogue closes the
 * character is put back at the node from that info. Saving keeps the node's transform but leaves
 * out ObjectsInFront.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Extensions.BoxCollider2D;

namespace MileRel.Pelbelia
{
	[System.Serializable]
	public class CharacterNode : SerializedBehaviour<CharacterNode>
	{
		/// <summary>
		/// Event name on which OnRestartNode puts a stored character back.
		/// </summary>
		const string DialogueEvent = "DialogueClosed";

		[SerializeField]
		[FormerlySerializedAs("TypeOfNode")]
		private NodeType _TypeOfNode = NodeType.DialogueNode;
		public NodeType TypeOfNode { get => _TypeOfNode; }

		[SerializeField]
		private PoseManager.FadeDirection FadeInDir = PoseManager.FadeDirection.None;
		[SerializeField]
		private PoseManager.FadeDirection FadeOutDir = PoseManager.FadeDirection.None;
		[SerializeField]
		private List<InteractiveObject> ObjectsInFront = new List<InteractiveObject>();

		[SerializeField]
		[HideInInspector]
		TransformInfo TransformData;
		/// <summary>
		/// Captured from the transform in Awake and used by ResetTransform and node
		/// transformations.
		/// </summary>
		public TransformInfo InitialTransformData { get; private set; }

		// the character on this node
		[SerializeField]
		[HideInInspector]
		public NodeInfo StoredNodeInfo;
		[NonSerialized]
		public NodeInfo CurrentNodeInfo;
		public string CurrentYarnInitials { get { return CurrentNodeInfo.YarnInitials; } }

		public void ApplyTransformation(NodeTransformation transformation)
		{
			transformation.ApplyTransformation(transform, InitialTransformData);
		}

		protected override void Awake()
		{
			base.Awake();
			InitialTransformData = new TransformInfo(transform);
			EventSystem.Connect(Game.GameSession, Events.DebugRoomLoaded, OnDebugRoomLoaded);
		}

		private void OnDebugRoomLoaded(EventData obj)
		{
			ResetTransform();
		}

		public void ResetTransform()
		{
			InitialTransformData.CopyTo(transform);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			PoseManager.AddCharacterNode(this, FadeInDir, FadeOutDir);
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			// Removal is by GameObject name, so PoseManager identifies nodes by name.
			PoseManager.RemoveCharacterNode(gameObject.name);
		}

		public override SerializationPair Serialize()
		{
			// The current transform is captured into the saved field first, and ObjectsInFront is
			// nulled during base serialization so the list is left out of the data, then restored.
			TransformData = new TransformInfo(transform);
			var objectsInFront = ObjectsInFront;
			ObjectsInFront = null;
			SerializationPair data = base.Serialize();
			ObjectsInFront = objectsInFront;
			return data;
		}

		public void ApplyPreNodeSettings(PoseManager.NodeInfo nodeInfo, GameObject characterInstance)
		{
			// A pending stored character is dropped and its restart listener removed before the
			// node takes a new character.
			if(StoredNodeInfo.IsOccupied)
			{
				StoredNodeInfo.Clear();
				EventSystem.Disconnect(Game.GameSession, DialogueEvent, OnRestartNode);
			}

			int lightingLayer = LayerMask.GetMask("Lighting");
			if (TypeOfNode == NodeType.DialogueNode)
			{
				characterInstance.transform.parent = null;
				characterInstance.SetLayerRecursively(SingletonScriptableObject<PoseManager>.Instance.CharacterLayer, true, lightingLayer);
				characterInstance.GetOrAddComponent<DontDestroyOnLoad>();
			}
			else if (TypeOfNode == NodeType.RoomNode)
			{
				characterInstance.SetLayerRecursively(gameObject.layer, true, lightingLayer);
				characterInstance.transform.localScale = Vector3.one;
				characterInstance.transform.SetParent(transform, true);
				// The TalkNode local variable, when set, becomes the dialogue for use without an
				// item.
				bool hasTalkNode = nodeInfo.Character.LocalVariables.TryGetValue("TalkNode", out var data);
				bool hasItemDialogues = false;
				if (nodeInfo.Character.YarnArrays.TryGetArray("ItemDialogues", out var arrData))
				{
					hasItemDialogues = arrData.Count > 0;
				}
				bool hasDialogueData = !string.IsNullOrEmpty(nodeInfo.DialogueData);
				if (hasTalkNode | hasItemDialogues | hasDialogueData)
				{
					// A TalkNode value or item dialogues take precedence, so the JSON dialogue
					// data is used only when neither exists.
					if (!string.IsNullOrEmpty(data.stringValue) | hasItemDialogues)
					{
						var obj = characterInstance.GetOrAddComponent<StartDialogueOnInventoryObjectUse>();
						obj.NoItemDialogue = data.stringValue;
						if (string.IsNullOrEmpty(data.stringValue))
						{
							// Without a TalkNode value the component is still added, but disabled.
							obj.enabled = false;
						}
						if (hasItemDialogues)
						{
							foreach (var item in arrData)
							{
								if (!string.IsNullOrEmpty(item.AsString))
								{
									// Each entry is "Object" or "Object|Node": "Key|OpenDoor" maps
									// Key to OpenDoor, while "Key" alone falls back to the
									// TalkNode dialogue.
									var split = item.AsString.Split('|');
									StartDialogueOnInventoryObjectUse.ObjectEventPair pair = new StartDialogueOnInventoryObjectUse.ObjectEventPair();
									pair.ObjectName = split[0];
									if (split.Length == 1)
									{
										pair.NodeName = data.stringValue;
									}
									else
									{
										pair.NodeName = split[1];
									}
									obj.ItemDialoguePairs.Add(pair);
								}
							}
						}
						UpdateInteractiveAndCollider(characterInstance);
					}
					else if (hasDialogueData)
					{
						SetObjectUseComp(characterInstance, nodeInfo.DialogueData);
					}
				}
				
			}
			// Recorded for every node type, capturing initials, pose and any item-dialogue
			// component as JSON.
			CurrentNodeInfo = new NodeInfo(nodeInfo);
		}

		public void UpdateInteractiveAndCollider(GameObject characterInstance)
		{
			var interactive = characterInstance.GetOrAddComponent<InteractiveObject>();
			interactive.Outline = SingletonScriptableObject<GameGlobals>.Instance.OutlineByDefault;
			interactive.AffectChildLayers = true;
			interactive.OutlineBehindObjects = ObjectsInFront;
			if (interactive.IsMouseOver)
			{
				interactive.Select();
			}

			// A polygon collider is kept if present; otherwise a box collider sized to the
			// renderer is used.
			Collider2D col = characterInstance.GetComponent<PolygonCollider2D>();
			if (!col)
			{
				var boxCol = characterInstance.GetOrAddComponent<BoxCollider2D>();
				boxCol.ResizeToRenderer();
				col = boxCol;
			}

			var objEvent = characterInstance.GetOrAddComponent<StartDialogueOnInventoryObjectUse>();
			// The collider stays off when no no-item, item or any-item dialogue is configured.
			if (string.IsNullOrEmpty(objEvent.NoItemDialogue) && objEvent.ItemDialoguePairs.Count == 0 && string.IsNullOrEmpty(objEvent.AnyItemDialogue))
			{
				col.enabled = false;
			}
			else
			{
				col.enabled = true;
			}
		}

		public void SetObjectUseComp(GameObject instance, string json)
		{
			if (instance)
			{
				var obj = instance.GetOrAddComponent<StartDialogueOnInventoryObjectUse>();
				// Overwrites the component's serialized fields from JSON, such as the JSON
				// captured in NodeInfo.
				JsonUtility.FromJsonOverwrite(json, obj);
				UpdateInteractiveAndCollider(instance);
			}
		}

		public void ApplyPostNodeSettings(PoseManager.NodeInfo nodeInfo, GameObject characterInstance)
		{
			CurrentNodeInfo.Clear();
			// Only occupied room nodes keep their character's info and listen for dialogue close
			// to restore it.
			if(TypeOfNode == NodeType.RoomNode && nodeInfo.IsOccupied)
			{
				StoredNodeInfo = new NodeInfo(nodeInfo);
				EventSystem.Connect(Game.GameSession, DialogueEvent, OnRestartNode);
			}
		}

		public void ClearNodeInfo()
		{
			StoredNodeInfo.Clear();
		}

		public void SetNodeInfo(string yarnInitials, string poseName)
		{
			StoredNodeInfo.YarnInitials = yarnInitials;
			StoredNodeInfo.CurrentPose = poseName;
		}

		private void OnRestartNode(EventData data)
		{
			// Acts only while occupied and active, and clears the stored info after restoring, so
			// a second close does nothing.
			if(StoredNodeInfo.IsOccupied && isActiveAndEnabled)
			{
				if (PoseManager.TryGetCharacterNode(gameObject.name, out var nodeInfo))
				{
					// Re-places the stored character at this node, not instantly.
					StoredNodeInfo.CopyTo(nodeInfo, false);
				}
				StoredNodeInfo.Clear();
			}
		}

		public override void Deserialize(SerializationPair data)
		{
			// ObjectsInFront is copied before base deserialization and put back afterwards, so the
			// list keeps its current contents rather than loaded data.
			var temp = new List<InteractiveObject>(ObjectsInFront);
			base.Deserialize(data);
			ObjectsInFront = temp;
			TransformData.CopyTo(transform);
			// A node loaded with a stored character listens again for dialogue close.
			if (StoredNodeInfo.IsOccupied)
			{
				EventSystem.Connect(Game.GameSession, DialogueEvent, OnRestartNode);
			}
		}

		[Serializable]
		public struct NodeInfo
		{
			public string YarnInitials;
			public string CurrentPose;
			public string CurrentDialogueJson;
			public bool IsOccupied { get => !string.IsNullOrEmpty(YarnInitials); }

			// Copy constructor
			public NodeInfo(PoseManager.NodeInfo info)
			{
				YarnInitials = info.YarnInitials;
				CurrentPose = info.CurrentPose;
				CurrentDialogueJson = "";

				// Item-dialogue setup is captured as JSON so CopyTo can reapply it through
				// SetObjectUseComp after the character loads.
				if (info.CharacterInstance)
				{
					var obj = info.CharacterInstance.GetComponentInChildren<StartDialogueOnInventoryObjectUse>();
					if (obj)
					{
						CurrentDialogueJson = JsonUtility.ToJson(obj);
					}
				}
			}

			public void CopyTo(PoseManager.NodeInfo info, bool instant)
			{
				var json = CurrentDialogueJson;
				// The dialogue setup goes onto the instance once it has loaded.
				PoseManager.SetCharacterAtNode(YarnInitials, info.NodeName, false, CurrentPose, instant, false, true, onAfterCharacterLoaded: node => node.Node.SetObjectUseComp(node.CharacterInstance, json));
			}

			public void Clear()
			{
				YarnInitials = "";
				CurrentPose = "";
				CurrentDialogueJson = "";
			}
		}

		[Serializable]
		public enum NodeType
		{
			RoomNode,
			DialogueNode,
		}
	}
}
