// Stand-in for Febucci's Text Animator for Unity: Febucci.UI.TextAnimator_TMP (sets the TMP text of its object;
// the TMP text gets the text without Text Animator's effect and action tags, textFull keeps them).
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace Febucci.UI
{
    public class TextAnimator_TMP : MonoBehaviour
    {
        // Text Animator's built-in tags: <behavior>...</behavior>, {appearance}...{/appearance}, <action=...>.
        static readonly Regex tags = new Regex(
            @"</?(wave|shake|rot|bounce|wiggle|swing|incr|slide|rainb|fade|dangle|pend|size)(=[^>]*)?>" +
            @"|\{/?(fade|size|offset|vertexp|horiexp|diagexp|rot)(=[^}]*)?\}" +
            @"|<(waitfor|waitinput|speed|notify)(=[^>]*)?>");

        TMP_Text tmp;
        string full = "";
        bool textSet;

        public TMP_Text TMProComponent => tmp != null ? tmp : tmp = GetComponent<TMP_Text>();
        // Until SetText is called, the full text is what the TMP component already holds.
        public string textFull => textSet ? full : TMProComponent != null ? TMProComponent.text : "";

        public void SetText(string text)
        {
            full = text ?? "";
            textSet = true;
            if (TMProComponent == null) return;
            TMProComponent.text = StripTags(full);
            TMProComponent.maxVisibleCharacters = 99999;
        }

        internal static string StripTags(string text) => string.IsNullOrEmpty(text) ? "" : tags.Replace(text, "");
    }
}
