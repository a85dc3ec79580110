// Stand-in for Unity Localization's StringTable and StringTableEntry (one locale's strings of a table collection, by key).
using System.Collections.Generic;

namespace UnityEngine.Localization.Tables
{
    public class StringTable
    {
        readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>();

        public StringTable(string tableCollectionName, LocaleIdentifier localeIdentifier)
        {
            TableCollectionName = tableCollectionName;
            LocaleIdentifier = localeIdentifier;
        }

        public string TableCollectionName { get; }
        public LocaleIdentifier LocaleIdentifier { get; }

        /// <summary>The entry for key, or null when the table has none.</summary>
        public StringTableEntry GetEntry(string key)
        {
            if (key == null) return null;
            return m_Entries.TryGetValue(key, out var entry) ? entry : null;
        }

        /// <summary>Adds the entry, or replaces the text of the one already under key.</summary>
        public StringTableEntry AddEntry(string key, string localized)
        {
            if (m_Entries.TryGetValue(key, out var entry)) entry.Value = localized;
            else m_Entries[key] = entry = new StringTableEntry(key, localized);
            return entry;
        }
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        /// <summary>The translated text as stored (Smart String templates unformatted).</summary>
        public string Value { get; set; }
        public string LocalizedValue => Value;
        /// <summary>Smart entries are formatted with SmartFormat; others only take positional arguments.</summary>
        public bool IsSmart { get; set; } = true;

        public override string ToString() => Value;
    }
}
