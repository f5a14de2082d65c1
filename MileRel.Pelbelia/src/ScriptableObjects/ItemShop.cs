/*
 * Shop definition asset: a list of initial-stock entries plus a storage flag. Its asset name is
 * the label of the shop's inventory in InventoryManager, which builds that inventory from the
 * enabled entries.
 */
using MileRel.Pelbelia.Utility;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects {
    [CreateAssetMenu(fileName = "ItemShop", menuName = "Settings/ItemShop", order = 9)]
    public class ItemShop : ScriptableObject, IConstantIdentifier
    {
        [SerializeField][HideInInspector] private string _DisplayName;

        public string DisplayName { get => _DisplayName; set => _DisplayName = value; }
        public string ConstantIdentifier => name;

        [Serializable]
        public struct ItemStock
        {
            public bool Disabled;
            [SerializeField][HideInInspector] private InventoryObject _Item;
            public bool InfiniteStock;
            public int Amount;
            public InventoryObject Item {
                get => _Item;
                // Assigning an item to an entry with Amount 0 raises Amount to 1, so a newly
                // filled entry stocks at least one unit. An explicitly set amount is kept.
                set {
                    _Item = value;
                    if (_Item && Amount == 0)
                        Amount = 1;
                } }
        }
        public List<ItemStock> InitialStock = new();
        public bool IsStorage;

        public void Awake() => OnValidate();
        public void OnEnable() => OnValidate();
        public void OnValidate()
        {
            UpdateName();
        }

        private void UpdateName()
        {
        }
    }
}
