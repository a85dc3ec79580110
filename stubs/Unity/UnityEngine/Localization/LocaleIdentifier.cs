// Stand-in for Unity Localization's UnityEngine.Localization.LocaleIdentifier (a locale code such as "en" or "zh-Hans", with its culture).
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code) { m_Code = code; }

        public LocaleIdentifier(SystemLanguage systemLanguage) { m_Code = CodeOf(systemLanguage); }

        public string Code => m_Code;

        /// <summary>The .NET culture named by the code, or null when there is none.</summary>
        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(SystemLanguage systemLanguage) => new LocaleIdentifier(systemLanguage);

        /// <summary>The code of a system language: the neutral culture whose English name is the language's name.</summary>
        static string CodeOf(SystemLanguage language)
        {
            switch (language)
            {
                case SystemLanguage.ChineseSimplified: return "zh-Hans";
                case SystemLanguage.ChineseTraditional: return "zh-Hant";
                case SystemLanguage.SerboCroatian: return "hr";
                case SystemLanguage.Unknown: return string.Empty;
            }
            // The code comes from whatever neutral cultures the .NET runtime lists, so a language
            // with no culture of that exact English name gives an empty code, unlike Unity, which
            // maps languages from a fixed list.
            string name = language.ToString();
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                if (culture.EnglishName == name) return culture.Name;
            return string.Empty;
        }

        public bool Equals(LocaleIdentifier other) => string.Equals(m_Code, other.m_Code, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => m_Code == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(m_Code);
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public override string ToString() => m_Code ?? string.Empty;
    }
}
