using System;
using System.Collections.Generic;
using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Clicking the object starts a dialogue chosen by the selected inventory item: the node paired
    /// with the item, else AnyItemDialogue, or NoItemDialogue when nothing is selected. Using an
    /// item sends "ObjectUsed" with it and drops the selection.
    /// </summary>
    public class StartDialogueOnInventoryObjectUse : MonoBehaviour
    {
        [Serializable]
        public class ObjectEventPair
        {
            public string ObjectName;
            public string NodeName;
        }

        [SerializeField] private List<ObjectEventPair> _InitialPairs = new List<ObjectEventPair>();
        [SerializeField] private List<ObjectEventPair> _ItemDialoguePairs = new List<ObjectEventPair>();
        [SerializeField] private string _NoItemDialogue;
        [SerializeField] private string _AnyItemDialogue;

        /// <summary>
        /// The pairs set up on the prefab, which callers put first when they rebuild the pairs.
        /// </summary>
        public IEnumerable<ObjectEventPair> InitialPairs => _InitialPairs;
        public List<ObjectEventPair> ItemDialoguePairs { get => _ItemDialoguePairs; set => _ItemDialoguePairs = value; }
        public string NoItemDialogue { get => _NoItemDialogue; set => _NoItemDialogue = value; }
        public string AnyItemDialogue { get => _AnyItemDialogue; set => _AnyItemDialogue = value; }

        private void Awake() => EventSystem.Connect(gameObject, "Mouse/MouseUpAsButton", OnClicked);

        private void OnDestroy() => EventSystem.Disconnect(gameObject, "Mouse/MouseUpAsButton", OnClicked);

        public bool SelectedItemIsValid()
        {
            var info = InventoryManager.SelectedObjectInfo;
            return info != null && !string.IsNullOrEmpty(GetItemDialogue(info.Name));
        }

        /// <summary>
        /// The first pair naming the item wins.
        /// </summary>
        private string GetItemDialogue(string itemName)
        {
            var pair = _ItemDialoguePairs.Find(x => x.ObjectName == itemName);
            return pair != null ? pair.NodeName : _AnyItemDialogue;
        }

        private void OnClicked(EventData data)
        {
            var info = InventoryManager.SelectedObjectInfo;
            string node = info == null ? _NoItemDialogue : GetItemDialogue(info.Name);
            if (string.IsNullOrEmpty(node))
                return;

            if (info != null)
            {
                EventSystem.DispatchEvent(Game.GameSession, "ObjectUsed", new EventData<InventoryObject>(info.Object));
                InventoryManager.SelectedObjectInfo = null;
            }
            EventSystem.DispatchEvent(Game.GameSession, "StartDialogue", new StringEvent(node));
        }
    }
}
