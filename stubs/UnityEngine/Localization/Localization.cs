// Stand-in for the Localization package's locales and settings (UnityEngine.Localization, .Settings) written for
// this build: the locales and string tables are those the start or a test adds with LocalizationSettings.AddTable
// (not package API); initialization is complete at once, and no locale is selected until the code selects one.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code) { m_Code = code; }

        public string Code => m_Code ?? "";

        public bool Equals(LocaleIdentifier other) => Code == other.Code;
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => Code.GetHashCode();
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_Identifier;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : ScriptableObject
    {
        internal static readonly ResourceManager s_Operations = new ResourceManager();
        static AsyncOperationHandle<LocalizationSettings> s_Initialization;
        static Locale s_Selected;

        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static event Action<Locale> SelectedLocaleChanged;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
            => s_Initialization.IsValid() ? s_Initialization : (s_Initialization = s_Operations.CreateCompletedOperation(CreateInstance<LocalizationSettings>()));

        public static Locale SelectedLocale
        {
            get => s_Selected;
            set
            {
                if (s_Selected == value) return;
                s_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Not package API: adds a string table (one per collection name and locale), and a locale for its
        /// identifier if none is available yet.
        /// </summary>
        public static void AddTable(StringTable table)
        {
            if (AvailableLocales.GetLocale(table.LocaleIdentifier) == null) AvailableLocales.AddLocale(Locale.CreateLocale(table.LocaleIdentifier.Code));
            StringDatabase.m_Tables.Add(table);
        }
    }

    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public Locale GetLocale(LocaleIdentifier id) => Locales.Find(l => l && l.Identifier == id);
        public void AddLocale(Locale locale) { if (!Locales.Contains(locale)) Locales.Add(locale); }
    }

    public class LocalizedStringDatabase
    {
        internal readonly List<StringTable> m_Tables = new List<StringTable>();

        /// <summary>The table of that collection for the locale, by default the selected one; null if there is none.</summary>
        public StringTable GetTable(string tableReference, Locale locale = null)
        {
            locale = locale ? locale : LocalizationSettings.SelectedLocale;
            return locale ? m_Tables.Find(t => t && t.TableCollectionName == tableReference && t.LocaleIdentifier == locale.Identifier) : null;
        }

        public AsyncOperationHandle<StringTable> GetTableAsync(string tableReference, Locale locale = null)
            => LocalizationSettings.s_Operations.CreateCompletedOperation(GetTable(tableReference, locale));
    }
}
