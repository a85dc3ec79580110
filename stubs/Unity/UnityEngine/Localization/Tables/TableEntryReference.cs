// Stand-in for Unity Localization's UnityEngine.Localization.Tables.TableEntryReference (names an entry of a table by its key).
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] string m_Key;

        public TableEntryReference(string key) { m_Key = key; }

        public string Key => m_Key;

        internal bool IsEmpty => string.IsNullOrEmpty(m_Key);

        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);
        public static implicit operator string(TableEntryReference reference) => reference.m_Key;

        public override string ToString() => m_Key ?? string.Empty;
    }
}
