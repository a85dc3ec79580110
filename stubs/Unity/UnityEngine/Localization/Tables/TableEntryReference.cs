// Stand-in for Unity Localization's UnityEngine.Localization.Tables.TableEntryReference (names an entry of a table by its key).
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableEntryReference : IEquatable<TableEntryReference>
    {
        [SerializeField] string m_Key;

        public TableEntryReference(string key) { m_Key = key; }

        public string Key => m_Key;

        internal bool IsEmpty => string.IsNullOrEmpty(m_Key);

        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);
        public static implicit operator string(TableEntryReference reference) => reference.m_Key;

        public bool Equals(TableEntryReference other) => m_Key == other.m_Key;
        public override bool Equals(object obj) => obj is TableEntryReference other && Equals(other);
        public override int GetHashCode() => m_Key?.GetHashCode() ?? 0;
        public override string ToString() => m_Key ?? string.Empty;
    }
}
