// Stand-in for Unity Localization's UnityEngine.Localization.Settings.LocalizedStringDatabase (string tables per collection and locale, filled by the host or a test).
using System.Collections.Generic;
using UnityEngine.Localization.SmartFormat;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        // table collection name -> locale code -> table
        readonly Dictionary<string, Dictionary<string, StringTable>> m_Tables = new Dictionary<string, Dictionary<string, StringTable>>();

        /// <summary>Fills a table: sets key to value in tableName for localeCode, creating the table and making the locale available as needed.</summary>
        public StringTableEntry AddEntry(string tableName, string localeCode, string key, string value)
        {
            LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale(localeCode));
            if (!m_Tables.TryGetValue(tableName, out var byLocale))
                m_Tables[tableName] = byLocale = new Dictionary<string, StringTable>(System.StringComparer.OrdinalIgnoreCase);
            if (!byLocale.TryGetValue(localeCode, out var table))
                byLocale[localeCode] = table = new StringTable(tableName, localeCode);
            return table.AddEntry(key, value);
        }

        internal void Clear() => m_Tables.Clear();

        /// <summary>The table of the collection for locale (default: the selected locale), or null when there is none.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            string code = locale?.Identifier.Code;
            if (tableReference.IsEmpty || code == null || !m_Tables.TryGetValue(tableReference.TableCollectionName, out var byLocale)) return null;
            return byLocale.TryGetValue(code, out var table) ? table : null;
        }

        /// <summary>The entry's text for locale, Smart-formatted with arguments and local variables; a missing entry gives
        /// a "[missing ...]" text naming the table, key and locale.</summary>
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null,
            IList<object> arguments = null, IVariableGroup localVariables = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            var entry = GetTable(tableReference, locale)?.GetEntry(tableEntryReference.Key);
            if (entry == null || entry.Value == null)
                return $"[missing {tableReference}/{tableEntryReference} ({locale?.Identifier.Code ?? "no locale"})]";
            if (entry.IsSmart) return SmartStrings.Format(entry.Value, locale.Formatter, arguments, localVariables);
            if (arguments == null || arguments.Count == 0) return entry.Value;
            try { return string.Format(locale.Formatter, entry.Value, new List<object>(arguments).ToArray()); }
            catch (System.FormatException) { return entry.Value; }
        }
    }
}
