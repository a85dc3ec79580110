// Stand-in for Unity Localization's UnityEngine.Localization.LocalizedString (a table/entry reference resolved for the selected locale and
// formatted with its arguments and persistent variables; usable itself as a variable of another string).
using System;
using System.Collections.Generic;
using SmartFormat.Core.Extensions;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString : IVariable, IVariableGroup, IVariableValueChanged
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;
        [NonSerialized] readonly Dictionary<string, IVariable> m_Variables = new Dictionary<string, IVariable>();
        [NonSerialized] ChangeHandler m_StringChanged;

        public LocalizedString() { }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set { m_TableReference = value; RefreshString(); }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set { m_TableEntryReference = value; RefreshString(); }
        }

        /// <summary>True when the table or the entry is not set.</summary>
        public bool IsEmpty => m_TableReference.IsEmpty || m_TableEntryReference.IsEmpty;

        /// <summary>When set, this locale is used instead of LocalizationSettings.SelectedLocale.</summary>
        public Locale LocaleOverride { get; set; }

        /// <summary>Arguments used when GetLocalizedString is called without any.</summary>
        public IList<object> Arguments { get; set; }

        /// <summary>Raised with the current text when a handler subscribes, and again whenever the selected locale, the
        /// references or a persistent variable change, or RefreshString is called.</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                if (value == null) return;
                if (m_StringChanged == null) Watch(true);
                m_StringChanged += value;
                value(GetLocalizedString());
            }
            remove
            {
                if (m_StringChanged == null) return;
                m_StringChanged -= value;
                if (m_StringChanged == null) Watch(false);
            }
        }

        /// <summary>Only while StringChanged has handlers does this string follow the locale and its variables.</summary>
        void Watch(bool on)
        {
            if (on) LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
            else LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            foreach (var variable in m_Variables.Values) Watch(variable, on);
        }

        void Watch(IVariable variable, bool on)
        {
            if (!(variable is IVariableValueChanged changing)) return;
            if (on) changing.ValueChanged += OnVariableChanged;
            else changing.ValueChanged -= OnVariableChanged;
        }

        public event Action<IVariable> ValueChanged;

        public string GetLocalizedString() => Resolve(Arguments);

        public string GetLocalizedString(params object[] arguments)
            => Resolve(arguments == null || arguments.Length == 0 ? Arguments : arguments);

        string Resolve(IList<object> arguments)
        {
            if (IsEmpty) return string.Empty;
            var locale = LocaleOverride ?? LocalizationSettings.SelectedLocale;
            return LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference, locale, arguments, this);
        }

        /// <summary>Sends the current text to the StringChanged handlers (and tells strings holding this one as a variable).</summary>
        public void RefreshString()
        {
            if (m_StringChanged != null) m_StringChanged(GetLocalizedString());
            ValueChanged?.Invoke(this);
        }

        void OnSelectedLocaleChanged(Locale locale) => RefreshString();
        void OnVariableChanged(IVariable variable) => RefreshString();

        // Persistent variables: the names a Smart String template reads ("{amount}").

        /// <summary>Sets the variable under name, replacing one already there.</summary>
        public void Add(string name, IVariable variable)
        {
            Remove(name);
            m_Variables[name] = variable;
            if (m_StringChanged != null) Watch(variable, true);
        }

        public IVariable this[string name] { get => m_Variables[name]; set => Add(name, value); }

        public bool Remove(string name)
        {
            if (!m_Variables.TryGetValue(name, out var variable)) return false;
            if (m_StringChanged != null) Watch(variable, false);
            return m_Variables.Remove(name);
        }

        public bool TryGetValue(string name, out IVariable value) => m_Variables.TryGetValue(name, out value);

        /// <summary>As a variable of another string, this string's own text.</summary>
        public object GetSourceValue(ISelectorInfo selector) => GetLocalizedString();

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";
    }
}
