// Stand-in for Unity Localization's UnityEngine.Localization.Tables.TableReference (names a string table collection).
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference : IEquatable<TableReference>
    {
        [SerializeField] string m_TableCollectionName;

        public TableReference(string tableCollectionName) { m_TableCollectionName = tableCollectionName; }

        public string TableCollectionName => m_TableCollectionName;

        internal bool IsEmpty => string.IsNullOrEmpty(m_TableCollectionName);

        public static implicit operator TableReference(string tableCollectionName) => new TableReference(tableCollectionName);
        public static implicit operator string(TableReference reference) => reference.m_TableCollectionName;

        public bool Equals(TableReference other) => m_TableCollectionName == other.m_TableCollectionName;
        public override bool Equals(object obj) => obj is TableReference other && Equals(other);
        public override int GetHashCode() => m_TableCollectionName?.GetHashCode() ?? 0;
        public override string ToString() => m_TableCollectionName ?? string.Empty;
    }
}
