// Stand-in for the Localization package's tables (UnityEngine.Localization.Tables) written for this build: a
// string table keeps its entries (key, id, text) in the order they were added.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Localization.Tables
{
    public class LocalizationTable : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_LocaleId;
        [SerializeField] string m_TableCollectionName;

        public LocaleIdentifier LocaleIdentifier { get => m_LocaleId; set => m_LocaleId = value; }
        public string TableCollectionName { get => m_TableCollectionName; set => m_TableCollectionName = value; }
    }

    public class StringTableEntry
    {
        internal StringTableEntry(long keyId, string key, string value)
        {
            KeyId = keyId;
            Key = key;
            Value = value;
        }

        public long KeyId { get; }
        public string Key { get; }
        public string Value { get; set; }
        public string LocalizedValue => Value;
    }

    public class StringTable : LocalizationTable, IEnumerable<KeyValuePair<long, StringTableEntry>>
    {
        readonly Dictionary<long, StringTableEntry> m_Entries = new Dictionary<long, StringTableEntry>();
        long m_NextId = 1;

        /// <summary>Adds an entry, or sets the text of the entry that has the key already.</summary>
        public StringTableEntry AddEntry(string key, string localized)
        {
            var entry = GetEntry(key);
            if (entry != null) { entry.Value = localized; return entry; }
            entry = new StringTableEntry(m_NextId++, key, localized);
            m_Entries.Add(entry.KeyId, entry);
            return entry;
        }

        public StringTableEntry GetEntry(string key) => m_Entries.Values.FirstOrDefault(e => e.Key == key);

        public IEnumerator<KeyValuePair<long, StringTableEntry>> GetEnumerator() => m_Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
