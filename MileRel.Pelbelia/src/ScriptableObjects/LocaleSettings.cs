/*
 * Per-language settings asset: display name, localisation table, text styling for dialogue, and
 * events raised when the locale is switched on or off. A locale counts as active when the text
 * settings singleton holds it as the current locale, and Activate makes it so.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.ResourceProviders;
using MileRel.SingletonScriptableObject;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(menuName = "Settings/LocaleSettings", order = 1)]
    public class LocaleSettings : ScriptableObject, IComparable<LocaleSettings>
    {
        private const string c_EventsGroupName = "Events";

        [field: SerializeField] public string DisplayName { get; set; }
        [field: SerializeField] public LocalizationTable LocalizationTable { get; set; }
        /// <summary>
        /// The default margin is left 15, top 10, right 10, bottom 15, in TMP's margin order.
        /// </summary>
        [field: SerializeField] public LocaleTMPSettings DialogueSettings { get; set; } = new()
        {
            Margin = new(15, 10, 10, 15),
            LineSpacing = -15
        };
        [SerializeField] private LocaleActivatedEvent activated;
        public LocaleActivatedEvent Activated => activated;

        [SerializeField] private LocaleActivatedEvent deactivated;
        public LocaleActivatedEvent Deactivated => deactivated;

        public bool Active => TextSettings.Instance.CurrentLocale == this;

        /// <summary>
        /// Sorts locales by display name with the default string comparer, so a null name sorts
        /// first.
        /// </summary>
        public int CompareTo(LocaleSettings other)
        {
            return Comparer<string>.Default.Compare(DisplayName, other.DisplayName);
        }

        public void Activate()
        {
            TextSettings.Instance.CurrentLocale = this;
        }

        internal void DispatchActivated()
        {
            // The bool argument separates the two events: true for activation, false for
            // deactivation.
            Activated.Invoke(this, true);
        }

        internal void DispatchDeactivated()
        {
            Deactivated.Invoke(this, false);
        }
    }

    [Serializable]
    public struct LocaleTMPSettings
    {
        [SerializeField] private Vector4 margin;
        [SerializeField] private float lineSpacing;
        [SerializeField] private Material material;

        public Vector4 Margin { readonly get => margin; set => margin = value; }
        public float LineSpacing {  readonly get => lineSpacing; set => lineSpacing = value; }
        public Material Material { readonly get => material; set => material = value; }

        /// <summary>
        /// Overwrites the text's margin, line spacing and shared font material. A null material is
        /// assigned as given.
        /// </summary>
        public readonly void Apply(TMPro.TMP_Text text)
        {
            text.margin = margin;
            text.lineSpacing = lineSpacing;
            text.fontSharedMaterial = material;
        }
    }

    [Serializable]
    public class LocaleActivatedEvent : UnityEvent<LocaleSettings, bool> { }
}
