// Stand-in for the Smart String formatting behind Unity Localization: the real SmartFormat package, plus a source that reads a LocalizedString's persistent variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using SmartFormat;
using SmartFormat.Core.Extensions;
using SmartFormat.Core.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace UnityEngine.Localization.SmartFormat
{
    internal static class SmartStrings
    {
        static SmartFormatter s_Formatter;
        [ThreadStatic] static IVariableGroup t_Locals;

        /// <summary>Plural, conditional, choose, list and the default sources/formatters; a placeholder that
        /// can't be resolved stays in the text as written instead of throwing.</summary>
        static SmartFormatter Formatter
        {
            get
            {
                if (s_Formatter != null) return s_Formatter;
                var settings = new SmartSettings();
                settings.Formatter.ErrorAction = FormatErrorAction.MaintainTokens;
                settings.Parser.ErrorAction = ParseErrorAction.MaintainTokens;
                var formatter = Smart.CreateDefaultSmartFormat(settings);
                formatter.InsertExtension(0, new VariablesSource());
                return s_Formatter = formatter;
            }
        }

        /// <summary>Formats template for culture with args; placeholders naming one of locals read it.</summary>
        public static string Format(string template, CultureInfo culture, IList<object> args, IVariableGroup locals)
        {
            if (string.IsNullOrEmpty(template)) return template ?? string.Empty;
            var outer = t_Locals;
            t_Locals = locals;
            try { return Formatter.Format(culture ?? CultureInfo.InvariantCulture, template, args ?? Array.Empty<object>()); }
            finally { t_Locals = outer; }
        }

        /// <summary>Resolves a selector from the group it is read on ("{group.name}") or, as the first selector of a
        /// placeholder, from the variables of the string being formatted ("{amount}").</summary>
        sealed class VariablesSource : ISource
        {
            public bool TryEvaluateSelector(ISelectorInfo selectorInfo)
            {
                string name = selectorInfo.SelectorText;
                IVariable variable;
                if (selectorInfo.CurrentValue is IVariableGroup group && group.TryGetValue(name, out variable)) { }
                else if (selectorInfo.SelectorIndex == 0 && t_Locals != null && t_Locals.TryGetValue(name, out variable)) { }
                else return false;
                selectorInfo.Result = variable?.GetSourceValue(selectorInfo);
                return true;
            }
        }
    }
}
