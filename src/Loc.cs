/*
 * Static helpers over Unity Localization: look up a string by table and key, format it with one
 * argument, switch the selected locale by its code, and read the current code.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public static class Loc
{
    public static string Get(string table, string key)
    {
        var ls = new UnityEngine.Localization.LocalizedString(table, key);

        return ls.GetLocalizedString();
    }


    public static string Format(string table, string key, object args)
    {

        var ls = new UnityEngine.Localization.LocalizedString(table, key);
        // The argument is wrapped in a one-element array, so the formatter sees exactly one
        // argument.
        return ls.GetLocalizedString(new[] { args });
    }

    public static void SetLocale(string localeCode)
    {
        var loc = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(localeCode));
        // An unknown code leaves the selected locale as it was.
        if (loc != null) LocalizationSettings.SelectedLocale = loc;
    }

    /// <summary>
    /// Falls back to "en" when the identifier's code is null.
    /// </summary>
    public static string CurrentCode => LocalizationSettings.SelectedLocale.Identifier.Code ?? "en";
}
