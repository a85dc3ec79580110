/*
 * Counts how often a chatter said a 'pog' term within a recent time window and returns that as a
 * ChatFloat. GetChatFloat resolves the chatter and sorts the term list longest first, once per
 * instance. It then walks the chat log from newest to oldest until events fall before the cutoff,
 * counting either messages that contain a term or total term matches. The result is the raw count,
 * or the count divided by capForNormalization and clamped to 0..1.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[Serializable]
public class PogsInLastXSecondsChatFloat : ChatFloat
{
    [Header("Window")]
    [Min(0f)] public float windowSeconds = 120f;

    public enum CountMode
    {
        MessagesContainingPog,   // count messages that had at least one pog
        TotalPogOccurrences      // count total number of pog terms across messages
    }

    [Header("Counting")]
    public CountMode counting = CountMode.MessagesContainingPog;

    [Tooltip("If true, ignore non-chat kinds (ev.kind != 0).")]
    static bool onlyChatKind = true;

    [Header("Output")]
    public bool outputNormalized01;
    [Min(1)] public int capForNormalization = 10;

    [Header("Detection (case-insensitive)")]
    [Tooltip("Substrings that count as a 'pog'. Longer terms should appear earlier; we re-sort by length anyway.")]
    public string[] pogTerms = new string[] { "pogchamp", "poggers", "pog u", "pogu", "pog!", "pog" };

    static LocalizedString floatDescLoc = new("Effects", "chatterPogCount");

    bool _sorted;

    public override float GetChatFloat(ChatFloatParams p)
    {
        var info = p.ResolveChatterInfo();
        if (info == null || info.chatLog == null || info.chatLog.Count == 0)
            return 0f;

        // Ensure we prefer longest terms first (e.g., 'pogchamp' before 'pog')
        SortTermsLongestFirst();

        int count = 0;
        // With now at 500 s and a 120 s window, the cutoff is 380; a negative window is treated as
        // zero.
        float cutoff = p.nowUnscaledTime - Mathf.Max(0f, windowSeconds);

        // newest → oldest scan with early exit
        info.chatLog.ForEachNewestFirst(ev =>
        {
            // Because events come newest first, the first one older than the cutoff ends the scan.
            if (ev.time < cutoff) return false;                         // stop scanning
            if (onlyChatKind && ev.kind != ChatterInfo.MessageKind.Chat) return true;

            var txt = ev.shortText;
            if (string.IsNullOrEmpty(txt)) return true;

            switch (counting)
            {
                case CountMode.MessagesContainingPog:
                    if (IsPogMessage(txt)) count++;
                    break;

                case CountMode.TotalPogOccurrences:
                    count += CountPogOccurrences(txt);
                    break;
            }
            return true; // continue scanning
        });

        if (!outputNormalized01)
            return count;

        // With a cap of 10, 4 pogs give 0.4 and 15 pogs give 1.
        int denom = Mathf.Max(1, capForNormalization);
        return Mathf.Clamp01(count / (float)denom);
    }

    public override LocalizedString GetFloatDescriptionLoc()
    {
        // floatDescLoc is static and shared, so on each call the quantity variable is replaced
        // with this instance's window.
        floatDescLoc.Remove("quantity");
        floatDescLoc.Add("quantity", new FloatVariable() { Value = windowSeconds });
        return floatDescLoc;
    }

    // ----------------- helpers -----------------

    bool IsPogMessage(string msg)
    {
        // Case-insensitive contains for ANY configured term
        for (int i = 0; i < pogTerms.Length; i++)
        {
            var t = pogTerms[i];
            // Empty terms are skipped, since an empty term would match every message.
            if (!string.IsNullOrEmpty(t) && msg.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    int CountPogOccurrences(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return 0;

        int occurrences = 0;
        // Greedy, non-overlapping scan using span slicing
        var span = msg.AsSpan();
        int i = 0;

        // With the sorted terms, 'POGGERS pog' matches 'poggers' at 0 and jumps to 7, then steps
        // past the space. At 8, 'pog u' would run past the end, so 'pog' matches, giving 2.
        while (i < span.Length)
        {
            int consumed = 0;
            for (int k = 0; k < pogTerms.Length; k++)
            {
                var term = pogTerms[k];
                if (string.IsNullOrEmpty(term)) continue;

                var termSpan = term.AsSpan();
                // The length check keeps Slice within the message.
                if (i + termSpan.Length <= span.Length &&
                    span.Slice(i, termSpan.Length).Equals(termSpan, StringComparison.OrdinalIgnoreCase))
                {
                    consumed = termSpan.Length;
                    break; // take first matching term (we sort longest-first early)
                }
            }

            if (consumed > 0)
            {
                occurrences++;
                i += consumed;          // skip this term to avoid overlapping matches
            }
            else
            {
                i++;                    // advance by one char
            }
        }
        return occurrences;
    }

    void SortTermsLongestFirst()
    {
        if (_sorted || pogTerms == null) return;
        // Sorts the serialized array in place. Empty terms count as length 0 and go last, and
        // terms of equal length are ordered by case-insensitive ordinal comparison.
        Array.Sort(pogTerms, (a, b) =>
        {
            int la = string.IsNullOrEmpty(a) ? 0 : a.Length;
            int lb = string.IsNullOrEmpty(b) ? 0 : b.Length;
            int cmp = lb.CompareTo(la);
            // tie-break alphabetically for determinism
            return cmp != 0 ? cmp : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        // Later calls skip sorting, so terms assigned after the first call are used in their given
        // order.
        _sorted = true;
    }
}
