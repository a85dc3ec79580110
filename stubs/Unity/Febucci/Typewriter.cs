// Stand-in for Febucci's Text Animator for Unity typewriters: Febucci.UI.Core.TypewriterCore and
// Febucci.UI.TypewriterByCharacter (ShowText reveals the text letter by letter on the frame loop, in unscaled
// time, waiting longer after punctuation, then raises onTextShowed).
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    public abstract class TypewriterCore : MonoBehaviour
    {
        public UnityEvent onTypewriterStart = new UnityEvent();
        public UnityEvent onTextShowed = new UnityEvent();

        Coroutine routine;
        TMP_Text tmp;
        int shown, total;
        string visible = ""; // the text as shown, without rich text tags

        bool showing;
        // Disabling the object stops the typing coroutine, so the text is only being shown while enabled.
        public bool isShowingText => showing && isActiveAndEnabled;

        TMP_Text Text
        {
            get
            {
                if (tmp != null) return tmp;
                var animator = GetComponent<TextAnimator_TMP>();
                return tmp = animator != null ? animator.TMProComponent : GetComponent<TMP_Text>();
            }
        }

        // Seconds to wait after showing the character at index i of the text.
        protected abstract float GetWaitAppearanceTimeOf(int i);

        public void ShowText(string text)
        {
            StopShowing();
            var animator = GetComponent<TextAnimator_TMP>();
            if (animator != null) animator.SetText(text);
            else if (Text != null) Text.text = TextAnimator_TMP.StripTags(text);
            if (Text == null) return;

            visible = System.Text.RegularExpressions.Regex.Replace(Text.text, "<[^>]*>", "");
            total = visible.Length;
            shown = 0;
            if (!isActiveAndEnabled || total == 0) { Finish(); return; }
            Text.maxVisibleCharacters = 0;
            showing = true;
            onTypewriterStart.Invoke();
            routine = StartCoroutine(Reveal());
        }

        public void SkipTypewriter()
        {
            if (!showing) return;
            StopShowing();
            Finish();
        }

        IEnumerator Reveal()
        {
            float wait = 0f;
            while (shown < total)
            {
                while (wait > 0f) { yield return null; wait -= Time.unscaledDeltaTime; }
                shown++;
                Text.maxVisibleCharacters = shown;
                wait += GetWaitAppearanceTimeOf(shown - 1);
            }
            routine = null;
            Finish();
        }

        void StopShowing()
        {
            if (routine != null) StopCoroutine(routine);
            routine = null;
            showing = false;
        }

        void Finish()
        {
            showing = false;
            if (Text != null) Text.maxVisibleCharacters = 99999;
            onTextShowed.Invoke();
        }

        protected char CharAt(int i) => i >= 0 && i < visible.Length ? visible[i] : '\0';
    }
}

namespace Febucci.UI
{
    public class TypewriterByCharacter : Core.TypewriterCore
    {
        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;   // after . ! ?
        public float waitMiddle = 0.2f; // after , ; :

        protected override float GetWaitAppearanceTimeOf(int i)
        {
            switch (CharAt(i))
            {
                case '.': case '!': case '?': return waitLong;
                case ',': case ';': case ':': return waitMiddle;
                default: return waitForNormalChars;
            }
        }
    }
}
