// Stand-in for Unity Localization's UnityEngine.Localization.Tables.TableReference (names a string table collection).
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        [SerializeField] string m_TableCollectionName;

        public TableReference(string tableCollectionName) { m_TableCollectionName = tableCollectionName; }

        public string TableCollectionName => m_TableCollectionName;

        internal bool IsEmpty => string.IsNullOrEmpty(m_TableCollectionName);

        /// <summary>
        /// This stub keeps every string as a collection name, while Unity Localization reads one
        /// starting with "GUID:" as a table GUID.
        /// </summary>
        public static implicit operator TableReference(string tableCollectionName) => new TableReference(tableCollectionName);

        public override string ToString() => m_TableCollectionName ?? string.Empty;
    }
}
