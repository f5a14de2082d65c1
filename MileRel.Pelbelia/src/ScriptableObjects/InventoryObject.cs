/*
 * Item definition asset holding display data, trading flags and prices, and use behaviour
 * (dialogue node and removal after use). Its asset name serves as the identifier that inventories
 * use.
 */
using MileRel.Pelbelia.Utility;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects {
    [CreateAssetMenu(fileName = "InventoryObject", menuName = "Settings/InventoryObject", order = 9)]
    public class InventoryObject : ScriptableObject, IConstantIdentifier
    {
        [SerializeField] [HideInInspector] private string _DisplayName;
        public Sprite ItemSprite;
        [TextArea]
        public string Description;
        public bool Stackable;
        public bool Unique;
        public bool Buyable;
        public int BuyPrice;
        public bool Sellable;

        public string DisplayName { get => _DisplayName; set => _DisplayName = value; }
        public string ConstantIdentifier => name;

        /// <summary>
        /// Half the buy price, truncated and never below 1: BuyPrice 7 gives 3, and BuyPrice 0 or 1
        /// gives 1.
        /// </summary>
        public int SellPrice => Mathf.Max(1, (int)(BuyPrice * 0.5f));
        public string InteractionNodeName = "";

        public bool RemoveAfterUse = true;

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
