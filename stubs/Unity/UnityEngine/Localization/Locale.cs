// Stand-in for Unity Localization's UnityEngine.Localization.Locale (a language the game offers; a plain object here, so it outlives Player.Reset).
using System.Globalization;

namespace UnityEngine.Localization
{
    public class Locale
    {
        public Locale() { }

        public Locale(LocaleIdentifier identifier, string localeName = null)
        {
            Identifier = identifier;
            LocaleName = localeName;
        }

        public LocaleIdentifier Identifier { get; set; }

        string m_LocaleName;
        /// <summary>The display name; defaults to the culture's own name, else the code.</summary>
        public string LocaleName
        {
            get => !string.IsNullOrEmpty(m_LocaleName) ? m_LocaleName : Identifier.CultureInfo?.NativeName ?? Identifier.Code;
            set => m_LocaleName = value;
        }

        /// <summary>The culture numbers, plurals and dates are formatted with.</summary>
        public CultureInfo Formatter => Identifier.CultureInfo ?? CultureInfo.InvariantCulture;

        public static Locale CreateLocale(string code) => new Locale(code);

        public override string ToString() => $"{LocaleName} ({Identifier.Code})";
    }
}
