// Stand-in for Unity Localization's UnityEngine.Localization.Settings.LocalizationSettings (the available locales, the selected one, the string tables).
using System;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings
    {
        static readonly LocalizationSettings s_Instance = new LocalizationSettings();
        static Locale s_SelectedLocale;

        LocalizationSettings() { }

        /// <summary>Raised with the new locale each time SelectedLocale changes to another one.</summary>
        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        /// <summary>Everything is held in memory, so initialization is always complete.</summary>
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation => new AsyncOperationHandle<LocalizationSettings>(s_Instance);

        /// <summary>The locale strings resolve for. Until one is set, the first read picks "en" if available, else the first available locale.</summary>
        public static Locale SelectedLocale
        {
            get
            {
                if (s_SelectedLocale == null && AvailableLocales.Locales.Count > 0)
                    s_SelectedLocale = AvailableLocales.GetLocale("en") ?? AvailableLocales.Locales[0];
                return s_SelectedLocale;
            }
            set
            {
                if (ReferenceEquals(s_SelectedLocale, value)) return;
                s_SelectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>No locales, tables or selection, as before the host or a test fills them (Player.Reset calls this).</summary>
        internal static void Clear()
        {
            AvailableLocales.Locales.Clear();
            StringDatabase.Clear();
            s_SelectedLocale = null;
        }
    }

    /// <summary>Stand-in for Unity Localization's LocalesProvider: the locales the game offers.</summary>
    public class LocalesProvider
    {
        public System.Collections.Generic.List<Locale> Locales { get; } = new System.Collections.Generic.List<Locale>();

        /// <summary>The available locale with this code (case-insensitive), or null.</summary>
        public Locale GetLocale(LocaleIdentifier id)
        {
            if (string.IsNullOrEmpty(id.Code)) return null;
            return Locales.FirstOrDefault(l => l != null && l.Identifier == id);
        }

        /// <summary>Adds the locale unless one with its code is already available.</summary>
        public void AddLocale(Locale locale)
        {
            if (locale != null && GetLocale(locale.Identifier) == null) Locales.Add(locale);
        }
    }
}
