/*
 * Runs a chat-driven category quiz. When the board finishes populating, or when a shot starts in
 * DuringShot mode, it loads per-language JSON category files from Resources, picks a random domain
 * and one or two starting tokens whose matches reach minEntriesForPrompt, and announces a
 * localized prompt. Chat messages from spawned avatars are then scored against that prompt's set
 * of valid entry ids; chat text and entry names go through the same language-specific canonical
 * form so lookups line up. A per-language IStartsWithStrategy decides what "starts with" means:
 * Latin letters, kana rows, Hangul initial consonants or pinyin initials. Accepted answers raise
 * static events; in DuringShot mode, answers that arrive while the ball is not bouncing are stored
 * as pooled "brain stack" objects and released one at a time during the next bounce.
 * PrepareNewPrompt must run before StartQuiz, and EndQuiz or a state-machine exit tears the round
 * down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class CategoryQuizManager : MonoBehaviour
{
    // ---------- Settings ----------
    [Header("Settings")]
    [Min(1)] public int minEntriesForPrompt = 8;
    [Tooltip("If true, will only accept unique answers once per board.")]
    public bool requireUniqueAnswersPerBoard = true;
    /// <summary>
    /// Matched case-insensitively against each loaded doc's domain field, which defaults to the
    /// asset file name when the JSON leaves it empty. An empty list lets every loaded domain
    /// compete.
    /// </summary>
    [Tooltip("If set, constrain domains to these file basenames or domain names (e.g., 'birds', 'movies'). Leave empty for any.")]
    public List<string> allowedDomains = new List<string>();

    /// <summary>
    /// Passed to StartQuiz as the auto-end delay; Timer_Co counts it down in unscaled time, so
    /// changes to time scale do not stretch it.
    /// </summary>
    [Tooltip("Only used when QuizTiming = OnBoardFinishedTimed.")]
    [Min(1)] public float timedDurationSeconds = 20f;

    // ---------- Localization ----------
    [Header("Localization")]
    [Tooltip("Localized announcement line 1, e.g., \"Twitchers! Name as many things in this category as you can!\"")]
    public LocalizedString quizAnnounceLoc;                 // line 1
    /// <summary>
    /// Chosen by GetCategoryQuizPrompt when there is no second label; it receives category and
    /// letter arguments.
    /// </summary>
    public LocalizedString promptSingleLoc;                 // {category} {letter}
    /// <summary>
    /// Used when a second token was paired in; if the lookup fails or comes back empty,
    /// DefaultTemplates.dbl is used instead.
    /// </summary>
    public LocalizedString promptDoubleLoc;                 // {category} {letter} {letter2}

    /// <summary>
    /// Fallback templates whose placeholders are filled by plain string replacement in
    /// GetCategoryQuizPrompt. For example, the double form with Birds, A and B gives "Birds that
    /// start with A or B".
    /// </summary>
    private static readonly (string single, string dbl) DefaultTemplates =
        ("{category} that start with {letter}", "{category} that start with {letter} or {letter2}");

    // ---------- Quiz Timing ----------
    public enum QuizTiming { OnBoardFinishedInfinite, OnBoardFinishedTimed, DuringShot }
    [Header("Quiz Timing")]
    public QuizTiming quizTiming = QuizTiming.OnBoardFinishedInfinite;

    /// <summary>
    /// Picks the strategy by locale prefix, so any "zh-" variant maps to pinyin and any unlisted
    /// language falls back to A–Z letters. Each strategy is created once and cached in its field.
    /// </summary>
    private CategoryQuizManager.IStartsWithStrategy GetStrategyForCurrentLanguage()
    {
        string lang = GetCurrentLanguageCode();  // e.g., "en", "ja", "ko", "zh-CN"
        if (lang.StartsWith("ja")) return _ja ??= new JapaneseKanaStrategy();
        if (lang.StartsWith("ko")) return _ko ??= new KoreanChoseongStrategy();
        if (lang.StartsWith("zh")) return _zh ??= new ChinesePinyinStrategy();
        return _latin ??= new LatinLetterStrategy();
    }

    // ---------- Runtime ----------
    [Header("Runtime")]
    public string currentDomain;        // e.g., "birds"
    public string currentPrompt;        // display/announce line
    /// <summary>
    /// Set only for the Latin strategy, as the first char of the token. Other scripts and prompts
    /// without a token leave it at '\0'.
    /// </summary>
    public char currentStartsWith;      // single char; '\0' if none (pair letters)

    /// <summary>
    /// Raw tokens from PickDomainAndPrompt. StartQuiz turns them into display labels through the
    /// current strategy, and a null token2 selects the single-letter template.
    /// </summary>
    private string currentToken1;
    private string currentToken2;

    // ---------- Internal State ----------
    private readonly Dictionary<string, DomainDoc> _domainCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entry ids already credited. They are cleared in PrepareNewPrompt only when
    /// requireUniqueAnswersPerBoard is on.
    /// </summary>
    private readonly HashSet<string> _usedKeysThisBoard = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced wholesale by each PickDomainAndPrompt call; an answer is accepted only if its id is
    /// in this set.
    /// </summary>
    private HashSet<string> _validKeysThisPrompt = new(StringComparer.OrdinalIgnoreCase);

    private GameModeAvatarsFeature _avatars;
    /// <summary>
    /// Gate for OnChatMessage: true from StartQuiz until EndQuiz, OnDisable or the state-machine
    /// exit.
    /// </summary>
    private bool _quizActive;
    // Shot-based "brain stacks" and timed answer window
    [Header("Brain Stacks")]
    [Tooltip("How long after the shot starts we still credit correct answers (seconds). Used in DuringShot mode.")]
    public float brainStackAnswerWindowSeconds = 6f;

    [Tooltip("Pooled object used as a visual 'brain stack' attached to chatter avatars when they answer after the ball has fallen.")]
    public PooledObjectData brainStackObject;

    [Tooltip("Delay between consuming each stored brain stack once the ball is bouncing again.")]
    public float brainStackConsumeDelay = 0.2f;

    private Coroutine _timerCo;
    /// <summary>
    /// True between bounce enter and exit in DuringShot mode. It decides whether a correct answer
    /// is credited immediately or stored as a brain stack.
    /// </summary>
    private bool _ballIsBouncing = false;
    /// <summary>
    /// True only while a positive-duration timer is running, so EndQuiz raises QuizTimerEnded just
    /// for timed rounds.
    /// </summary>
    private bool _timerActive = false;
    /// <summary>
    /// Per-login record of stored answers. stackObjects and answers are parallel lists with one
    /// element per stored answer, consumed from the end so the newest answer is released first.
    /// </summary>
    [Serializable]
    public class BrainStackInfo
    {
        public string login;
        public ChatterAvatar avatar;
        public int Count => stackObjects != null ? stackObjects.Count : 0;
        public List<GameObject> stackObjects = new List<GameObject>();
        public List<string> answers = new List<string>();
    }

    /// <summary>
    /// Keyed by login, case-insensitively; entries are removed once their stack empties.
    /// </summary>
    private readonly Dictionary<string, BrainStackInfo> _brainStacks = new(StringComparer.OrdinalIgnoreCase);
    private Coroutine _consumeStacksCo;
    private Item quizItem = null;
    public static event Action QuizStartedEvent;
    public static event Action QuizEndedEvent;
    public static event Action<float> QuizTimerStarted;
    public static event Action<float> QuizTimerUpdated;
    public static event Action QuizTimerEnded;

    /// <summary>
    /// Both answer events are raised together by InvokeBrainStackConsumed for every credited
    /// answer, whether it was credited immediately or released later from a stored stack.
    /// </summary>
    public static event Action<ChatterAvatar, string> OnAnswerAccepted;
    public static event Action<ChatterAvatar, string> OnBrainStackConsumed;

    // ---------- Data ----------
    [Serializable] public class DomainDoc { public string domain; public string displayName; public Entry[] entries; [NonSerialized] public Dictionary<string, Entry> byId = new(StringComparer.OrdinalIgnoreCase); [NonSerialized] public Dictionary<string, Entry> byCanonical = new(StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// name is the display answer and the only source the Latin matcher reads. name, kana and
    /// aliases are all indexed as acceptable chat forms, and pinyin is used by the Chinese strategy
    /// and as an id source.
    /// </summary>
    [Serializable] public class Entry { public string name; public string id; public string[] aliases; public string[] tags; public string kana; public string pinyin; public Dictionary<string, string> meta; }

    /// <summary>
    /// Locale code the cache was built for; a mismatch clears the cache before reloading.
    /// </summary>
    private string _loadedLang;  // e.g., "en", "ja", "ko", "zh-CN"
    private JapaneseKanaStrategy _ja;
    private KoreanChoseongStrategy _ko;
    private ChinesePinyinStrategy _zh;
    private LatinLetterStrategy _latin;

    /// <summary>
    /// Tokens are strings so one contract covers letters, kana row heads and Hangul jamo. BuildSet
    /// returns entry ids (byId keys), not names.
    /// </summary>
    public interface IStartsWithStrategy
    {
        // Build the token set for this doc + token
        HashSet<string> BuildSet(CategoryQuizManager.DomainDoc doc, string token);
        // Enumerate tokens that actually have ≥1 match (for varied prompts).
        IEnumerable<string> AvailableTokens(CategoryQuizManager.DomainDoc doc);
        // Label to show (e.g., "A", "か", "ㄱ", "H")
        string LabelFor(string token);
    }

    /// <summary>
    /// Groups entries by the gojūon row of their first kana, so a token is a row head and matches
    /// every syllable in that row, including voiced and semi-voiced forms.
    /// </summary>
    public sealed class JapaneseKanaStrategy : IStartsWithStrategy
    {
        // Render like “か行”
        public string LabelFor(string token) => token + "行";

        // Row heads check what’s available
        private static readonly string[] Rows = { "あ", "か", "さ", "た", "な", "は", "ま", "や", "ら", "わ" };

        /// <summary>
        /// Yields only row heads with at least one match, running a full BuildSet per row.
        /// </summary>
        public IEnumerable<string> AvailableTokens(DomainDoc doc)
        {
            foreach (var row in Rows)
                if (BuildSet(doc, row).Count > 0) yield return row;
        }

        /// <summary>
        /// Example: kana "ガチョウ" becomes "がちょう", and its first char が lies in the か row, so the
        /// entry's id is added for token "か". A source whose first character is not kana, such as a
        /// name starting with kanji, lands in no row and is skipped.
        /// </summary>
        public HashSet<string> BuildSet(DomainDoc doc, string token)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in doc.byId)
            {
                var e = kv.Value;
                // Prefer explicit .kana; else soft-extract kana from name/aliases
                string src = !string.IsNullOrEmpty(e.kana) ? e.kana : FirstKanaLike(e);
                if (string.IsNullOrEmpty(src)) continue;

                // Long vowel marks are removed before taking the first char; if nothing remains,
                // the entry is skipped.
                var norm = ToHiragana(src).Replace("ー", "");
                if (norm.Length == 0) continue;

                // Small kana fold to full size so a leading small form still lands in its row.
                char first = FoldSmallKana(norm[0]);
                if (IsInRow(first, token)) set.Add(kv.Key);
            }
            return set;
        }

        // ---- helpers ----

        private static string FirstKanaLike(Entry e)
        {
            // Returns the whole string if kana appears anywhere in it, so the first char used
            // later can still be a non-kana character.
            if (!string.IsNullOrEmpty(e.name) && ContainsKana(e.name)) return e.name;
            if (e.aliases != null)
                foreach (var a in e.aliases) if (ContainsKana(a)) return a;
            return null;
        }

        private static bool ContainsKana(string s) => s.Any(ch => (ch >= '\u3040' && ch <= '\u309F') || (ch >= '\u30A0' && ch <= '\u30FF'));
        /// <summary>
        /// Shifts the katakana range ァ..ヶ down by 0x60 onto hiragana; for example, カ (U+30AB)
        /// becomes か (U+304B). Every other character passes through.
        /// </summary>
        private static string ToHiragana(string s) => new string(s.Select(ch => ch >= '\u30A1' && ch <= '\u30F6' ? (char)(ch - 0x60) : ch).ToArray());

        // fold small kana: ぁぃぅぇぉゃゅょっゎ -> あいうえおやゆよつわ
        private static char FoldSmallKana(char c)
        {
            int idx = "ぁぃぅぇぉゃゅょっゎ".IndexOf(c);
            return idx >= 0 ? "あいうえおやゆよつわ"[idx] : c;
        }

        /// <summary>
        /// An unknown row head returns false, so a token outside Rows yields an empty set.
        /// </summary>
        private static bool IsInRow(char hira, string rowHead) => rowHead switch
        {
            "あ" => "あいうえお".Contains(hira),
            "か" => "かきくけこがぎぐげご".Contains(hira),
            "さ" => "さしすせそざじずぜぞ".Contains(hira),
            "た" => "たちつてとだぢづでど".Contains(hira),
            "な" => "なにぬねの".Contains(hira),
            "は" => "はひふへほばびぶべぼぱぴぷぺぽ".Contains(hira),
            "ま" => "まみむめも".Contains(hira),
            "や" => "やゆよ".Contains(hira),
            "ら" => "らりるれろ".Contains(hira),
            "わ" => "わをん".Contains(hira),
            _ => false
        };
    }

    /// <summary>
    /// Matches on the initial consonant (choseong) of the first precomposed Hangul syllable found
    /// in the name, or in the first alias that contains one.
    /// </summary>
    public sealed class KoreanChoseongStrategy : IStartsWithStrategy
    {
        /// <summary>
        /// Ordered as in the Unicode Hangul syllable layout, so the index computed in FirstChoseong
        /// maps straight into it. It holds 19 consonants, including the doubled ones.
        /// </summary>
        private static readonly char[] Choseong = { 'ㄱ', 'ㄲ', 'ㄴ', 'ㄷ', 'ㄸ', 'ㄹ', 'ㅁ', 'ㅂ', 'ㅃ', 'ㅅ', 'ㅆ', 'ㅇ', 'ㅈ', 'ㅉ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ' };

        public string LabelFor(string token) => token; // token is a Hangul Jamo

        public IEnumerable<string> AvailableTokens(DomainDoc doc)
        {
            foreach (var c in Choseong)
                if (BuildSet(doc, c.ToString()).Count > 0) yield return c.ToString();
        }

        public HashSet<string> BuildSet(DomainDoc doc, string token)
        {
            // Only the first char of the token is compared; tokens from AvailableTokens are a
            // single jamo.
            char wanted = token[0];
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in doc.byId)
            {
                string src = FirstHangulLike(kv.Value);
                if (string.IsNullOrEmpty(src)) continue;

                // FormKC composes conjoining jamo sequences into precomposed syllables, which is
                // the form IsHangul and FirstChoseong expect.
                var norm = src.Normalize(NormalizationForm.FormKC);
                char cho = FirstChoseong(norm);
                if (cho == wanted) set.Add(kv.Key);
            }
            return set;
        }

        // ---- helpers ----
        private static string FirstHangulLike(Entry e)
        {
            if (!string.IsNullOrEmpty(e.name) && e.name.Any(IsHangul)) return e.name;
            if (e.aliases != null) foreach (var a in e.aliases) if (a.Any(IsHangul)) return a;
            return null;
        }

        /// <summary>
        /// Covers the precomposed syllable block only; standalone jamo are not counted.
        /// </summary>
        private static bool IsHangul(char c) => c >= '\uAC00' && c <= '\uD7A3';

        private static char FirstChoseong(string s)
        {
            foreach (var ch in s)
            {
                if (IsHangul(ch))
                {
                    // Each initial consonant owns 21 vowels × 28 finals = 588 consecutive code
                    // points. Example: 나 is U+B098, offset 0x498 = 1176, and 1176 / 588 = 2,
                    // giving ㄴ.
                    int ci = (ch - 0xAC00) / 588; // 21 * 28
                    return Choseong[ci];
                }
            }
            // With no syllable found, '\0' never equals a Choseong token, so the entry is
            // excluded.
            return '\0';
        }
    }

    /// <summary>
    /// Relies only on each entry's pinyin field. Entries without it never match any letter, and
    /// names written in Han characters are not inspected.
    /// </summary>
    public sealed class ChinesePinyinStrategy : IStartsWithStrategy
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Labels are uppercased for display while matching lowercases the token, so "b" and "B"
        /// behave the same.
        /// </summary>
        public string LabelFor(string token) => token.ToUpperInvariant();

        public IEnumerable<string> AvailableTokens(DomainDoc doc)
        {
            foreach (char L in Letters)
                if (BuildSet(doc, L.ToString()).Count > 0)
                    yield return L.ToString();
        }

        public HashSet<string> BuildSet(DomainDoc doc, string token)
        {
            char wanted = char.ToLowerInvariant(token[0]);
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in doc.byId)
            {
                // Example: pinyin " Bai ma " trims and lowercases to "bai ma", whose first char
                // 'b' matches token "B".
                var py = (kv.Value.pinyin ?? "").Trim().ToLowerInvariant();
                if (py.Length > 0 && py[0] == wanted)
                    set.Add(kv.Key);
            }

            return set;
        }
    }

    /// <summary>
    /// Matches on the first ASCII letter of an entry's name after stripping accents. Aliases are
    /// not considered here, even though they are accepted in chat.
    /// </summary>
    public sealed class LatinLetterStrategy : IStartsWithStrategy
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public string LabelFor(string token) => token; // e.g., "A"

        /// <summary>
        /// Uses HasAnyForLetter, which stops at the first hit, instead of building whole sets for
        /// each of the 26 letters.
        /// </summary>
        public IEnumerable<string> AvailableTokens(CategoryQuizManager.DomainDoc doc)
        {
            foreach (char L in Letters)
                if (HasAnyForLetter(doc, L))
                    yield return L.ToString();
        }

        public HashSet<string> BuildSet(CategoryQuizManager.DomainDoc doc, string token)
        {
            // Empty or non A–Z tokens give an empty set rather than throwing.
            if (string.IsNullOrEmpty(token)) return Empty();
            char wanted = char.ToUpperInvariant(token[0]);
            if (wanted < 'A' || wanted > 'Z') return Empty();

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in doc.byId)
            {
                var name = kv.Value?.name;
                if (string.IsNullOrEmpty(name)) continue;

                // Strip diacritics → robust for “Émile”, “Ångström”, etc.
                var norm = RemoveDiacriticsSafe(name).Trim();
                // Example: "Ångström" becomes "Angstrom" and yields 'A'. "3 Doors Down" skips the
                // digit and space and yields 'D'. A name with no ASCII letter yields '\0' and
                // matches nothing.
                char first = FirstAsciiLetterUpper(norm);
                if (first == wanted)
                    set.Add(kv.Key);
            }
            return set;
        }

        // ---- helpers ----
        private static bool HasAnyForLetter(CategoryQuizManager.DomainDoc doc, char letterUpper)
        {
            foreach (var kv in doc.byId)
            {
                var name = kv.Value?.name;
                if (string.IsNullOrEmpty(name)) continue;
                var norm = RemoveDiacriticsSafe(name).Trim();
                if (FirstAsciiLetterUpper(norm) == letterUpper) return true;
            }
            return false;
        }

        private static char FirstAsciiLetterUpper(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Subtracting 32 maps ASCII lowercase onto uppercase; for example, 'e' (101)
                // becomes 'E' (69).
                if (ch >= 'a' && ch <= 'z') return (char)(ch - 32);
                if (ch >= 'A' && ch <= 'Z') return ch;
                // skip digits/symbols until we find the first letter
            }
            return '\0';
        }

        private static HashSet<string> Empty() => new(StringComparer.OrdinalIgnoreCase);

        private static string RemoveDiacriticsSafe(string s)
        {
            // FormD splits accented letters into a base letter plus combining marks. The marks
            // (NonSpacingMark) are dropped, and FormC recomposes what is left.
            var normalized = s.Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }

    // ---------- Lifecycle ----------
    void Awake()
    {
        // Cached once; if the singleton or the feature is missing, OnChatMessage ignores every
        // message.
        _avatars = Singleton.Instance?.gameModeAvatarsFeature;
    }

    void OnEnable()
    {
        // These are static events, so each handler must be removed again in OnDisable to stop
        // calls reaching this component after it is disabled.
        GameStateMachine.BoardFinishedPopulatingAction += OnBoardFinishedPopulating;
        GameStateMachine.EnteringBounceStateAction  += HandleBounceEnter;
        GameStateMachine.ExitingBounceStateAction   += HandleBounceExit;
        TwitchChatMessageListener.OnChatMessage += OnChatMessage;
        GameStateMachine.ExitingGameStateMachineAction += OnExitingGameStateMachine;
    }

    void OnDisable()
    {
        GameStateMachine.BoardFinishedPopulatingAction -= OnBoardFinishedPopulating;
        GameStateMachine.EnteringBounceStateAction  -= HandleBounceEnter;
        GameStateMachine.ExitingBounceStateAction   -= HandleBounceExit; 
        TwitchChatMessageListener.OnChatMessage -= OnChatMessage;
        GameStateMachine.ExitingGameStateMachineAction -= OnExitingGameStateMachine;
        // Stops both coroutines and resets the flags so a re-enabled component starts with no
        // active quiz or bounce; the stack records are dropped.
        if (_timerCo != null) { StopCoroutine(_timerCo); _timerCo = null; }
        if(_consumeStacksCo != null) {StopCoroutine(_consumeStacksCo); _consumeStacksCo = null; }
        _quizActive = false;
        _timerActive = false;
        _ballIsBouncing = false;
        _brainStacks.Clear();
    }

    // ---------- Response ----------
    void OnBoardFinishedPopulating()
    {
        // Both guards run before any data loads, so with Twitch mode off, or no item from
        // GetItemsAndPerks carrying a ChatCategoriesTrigger, no prompt is prepared.
        // HasAnyChatCategoriesTrigger also stores the matching item, whose icon StartQuiz shows.
        if (!IsTwitchModeEnabled()) return;
        if (!HasAnyChatCategoriesTrigger()) return;

        // A prompt is prepared even in DuringShot mode, but HandleBounceEnter prepares a fresh one
        // before that mode actually starts a quiz.
        PrepareNewPrompt();

        switch (quizTiming)
        {
            case QuizTiming.OnBoardFinishedInfinite:
                StartQuiz(autoEndAfterSeconds: -1f);
                break;

            case QuizTiming.OnBoardFinishedTimed:
                StartQuiz(autoEndAfterSeconds: timedDurationSeconds);
                break;

            case QuizTiming.DuringShot:
                // do nothing here; wait for the ball to actually pop
                break;
        }
    }

    void HandleBounceEnter()
    {
        
        if (quizTiming != QuizTiming.DuringShot) return;
        
        // Only start brain stacks on a cleanly primed shot
        if (GameSingleton.Instance && !GameSingleton.Instance.gameStateMachine.allowItemTriggers) return;
        
        // Set before the Twitch and trigger guards, so it tracks the bounce even when no quiz
        // starts for this shot.
        _ballIsBouncing = true;

        // Eligibility guards
        if (!IsTwitchModeEnabled()) return;
        if (!HasAnyChatCategoriesTrigger()) return;

        // If a previous quiz run is still technically active, hard-stop it
        // so the new round is clean.
        var useWindow = brainStackAnswerWindowSeconds > 0f;
        // A non-positive window becomes -1, which StartQuiz treats as no timer. The default 6
        // gives a six-second answer window from the moment the ball starts bouncing.
        float window  = useWindow ? brainStackAnswerWindowSeconds : -1f;

        // Ending first raises QuizEndedEvent (and QuizTimerEnded if timed) for the old round
        // before StartQuiz raises QuizStartedEvent for the new one.
        if (_quizActive) EndQuiz();

        PrepareNewPrompt();      // new category/letters for this shot
        StartQuiz(window);       // either infinite (-1) or timed window

        // Answers stored after the previous bounce ended are released now; the null check keeps a
        // single consumer coroutine.
        if (_brainStacks.Count > 0 && _consumeStacksCo == null)
            _consumeStacksCo = StartCoroutine(ConsumeBrainStacksWhileBallIsBouncing_Co());
    }

    void HandleBounceExit()
    {
        if (quizTiming != QuizTiming.DuringShot) return;
        _ballIsBouncing = false;
        // Stacks not yet released stay in _brainStacks and resume on the next bounce enter.
        if (_consumeStacksCo != null)
        {
            StopCoroutine(_consumeStacksCo);
            _consumeStacksCo = null;
        }
    }

    void OnChatMessage(string login, string text)
    {
        if (!_quizActive) return;
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(text)) return;
        // Only chatters with a live spawned avatar can answer; the Unity bool check also rejects
        // destroyed avatars.
        if (_avatars == null || !_avatars.spawnedAvatars.TryGetValue(login, out var avatar) || !avatar) return;

        // Canonicalized under the current language, so it is compared in the same form as the keys
        // built into byCanonical at load time.
        string canonicalInput = CanonicalChat(text);

        DomainDoc doc = null;
        string domainKey = currentDomain ?? "";

        // exact key match first
        if (!_domainCache.TryGetValue(domainKey, out doc))
        {
            // case-insensitive scan
            doc = _domainCache.Values.FirstOrDefault(d =>
                string.Equals(d.domain, domainKey, StringComparison.OrdinalIgnoreCase));
        }

        if (doc == null)
        {
            Debug.LogWarning($"[CategoryQuiz] domain '{currentDomain}' not found in cache (keys: {string.Join(",", _domainCache.Keys)})");
            return;
        }

        // --- Match ---
        string matchedKey = GetKeyIfMatches(doc, canonicalInput);

        // No direct canonical hit: scan the whole doc comparing canonical forms.
        if (string.IsNullOrEmpty(matchedKey))
        {
            // The fallback scan recomputes CanonicalChat for each entry's name, kana and aliases
            // and takes the first entry in byId order whose form equals the input. The inner break
            // only leaves the alias loop, so the check after it is needed to stop the outer loop.
            foreach (var kv in doc.byId)
            {
                var key = kv.Key; var e = kv.Value;
                if (e == null) continue;

                if (!string.IsNullOrEmpty(e.name) && CanonicalChat(e.name) == canonicalInput) { matchedKey = key; break; }
                if (!string.IsNullOrEmpty(e.kana) && CanonicalChat(e.kana) == canonicalInput) { matchedKey = key; break; }
                if (e.aliases != null)
                {
                    for (int i = 0; i < e.aliases.Length; i++)
                    {
                        var a = e.aliases[i];
                        if (!string.IsNullOrEmpty(a) && CanonicalChat(a) == canonicalInput) { matchedKey = key; break; }
                    }
                    if (!string.IsNullOrEmpty(matchedKey)) break;
                }
            }
        }

        // Order matters: a repeat of an already credited id is dropped before the prompt check,
        // and neither rejection gives feedback. Example: under "Birds that start with A",
        // "albatross" is credited once, a second "Albatross" from anyone is ignored, and "Blue
        // Jay" is ignored because its id is not in the valid set.
        if (!string.IsNullOrEmpty(matchedKey))
        {
            // Unique-once rule
            if (requireUniqueAnswersPerBoard && _usedKeysThisBoard.Contains(matchedKey))
                return;

            // Valid under this prompt?
            if (!_validKeysThisPrompt.Contains(matchedKey))
                return;

            // Accept
            _usedKeysThisBoard.Add(matchedKey);

            // Falls back to the id when the entry has no name, so listeners still get a non-empty
            // string.
            var answerDisplayName = matchedKey;
            if (doc.byId != null && doc.byId.TryGetValue(matchedKey, out var detail) && detail != null && !string.IsNullOrEmpty(detail.name))
                answerDisplayName = detail.name;

            // Brain stack behavior in DuringShot mode
            if (quizTiming == QuizTiming.DuringShot)
            {
                HandleCorrectAnswerDuringShot(avatar, answerDisplayName);
                return;
            }

            // Outside DuringShot, credit is immediate and raises both answer events.
            avatar?.MarkAnswerAccepted();
            InvokeBrainStackConsumed(avatar, answerDisplayName);
            return;
        }
    }

    // ---------- Prompt flow ----------
    void PrepareNewPrompt()
    {
        // Clearing here makes the unique-once rule span one prompt. With uniqueness off, the used
        // set still grows but is never consulted.
        if (requireUniqueAnswersPerBoard) _usedKeysThisBoard.Clear();

        // Loading must come first, since PickDomainAndPrompt draws only from the cache.
        LoadAllDomainsForCurrentLanguageIfNeeded();
        PickDomainAndPrompt(out currentDomain, out currentStartsWith, out currentPrompt, out _validKeysThisPrompt, out currentToken1, out currentToken2);
    }

    void StartQuiz(float autoEndAfterSeconds = -1f)
    {
        // --- announce (line 1) ---
        DomainDoc doc = null;
        // Resolves the doc only for its displayName; otherwise the raw domain is shown, or
        // "Category" when no domain was picked.
        if (!string.IsNullOrEmpty(currentDomain) && !_domainCache.TryGetValue(currentDomain, out doc))
            doc = _domainCache.Values.FirstOrDefault(d =>
                string.Equals(d.domain, currentDomain, StringComparison.OrdinalIgnoreCase));

        string l1 = "";
        // An unset or failing announce string collapses to empty, leaving only the prompt line.
        try { l1 = quizAnnounceLoc.IsEmpty ? "" : quizAnnounceLoc.GetLocalizedString(); }
        catch { l1 = ""; }

        var strat = GetStrategyForCurrentLanguage();
        string label1 = currentToken1 != null ? strat.LabelFor(currentToken1) : "";
        string label2 = currentToken2 != null ? strat.LabelFor(currentToken2) : null;
        string displayCategory = (doc == null || string.IsNullOrEmpty(doc.displayName))
            ? (currentDomain ?? "Category")
            : doc.displayName;

        try
        {
            // Overwrites the prompt PickDomainAndPrompt built with the localized version.
            currentPrompt = GetCategoryQuizPrompt(displayCategory, label1, label2);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CategoryQuiz] GetCategoryQuizPrompt failed: {ex.Message}");
            currentPrompt = string.IsNullOrEmpty(label2)
                ? $"{displayCategory} that start with {label1}"
                : $"{displayCategory} that start with {label1} or {label2}";
        }

        var line1 = l1;
        var line2 = currentPrompt;
        // Example: announce "Name as many as you can!" plus prompt "Birds that start with A"
        // become two lines joined by a newline, shown for 6 seconds with the trigger item's icon.
        var l2 = string.IsNullOrEmpty(line1) ? line2 : (line1 + "\n" + line2);


        Sprite letterSprite = null;
        if (quizItem != null)
        {
            letterSprite = quizItem.icon;
        }
        Singleton.Instance?.twitchGeneralUI?.ShowNotification(l2, 6f, letterSprite);
        _quizActive = true;
        QuizStartedEvent?.Invoke();

        // Only positive durations start a timer, and any running timer is stopped first so two
        // countdowns never overlap.
        _timerActive = (autoEndAfterSeconds > 0f);
        if (_timerActive)
        {
            if (_timerCo != null) { StopCoroutine(_timerCo); _timerCo = null; }
            QuizTimerStarted?.Invoke(autoEndAfterSeconds);
            _timerCo = StartCoroutine(Timer_Co(autoEndAfterSeconds));
        }
        else
        {
            if (_timerCo != null) { StopCoroutine(_timerCo); _timerCo = null; }
        }
    }

    void EndQuiz()
    {
        // Clearing _quizActive first also makes Timer_Co's loop exit on its next frame if that
        // coroutine is still running.
        _quizActive = false;
        if (_timerActive)
        {
            _timerActive = false;
            if (_timerCo != null) { StopCoroutine(_timerCo); _timerCo = null; }
            QuizTimerEnded?.Invoke();
        }
        QuizEndedEvent?.Invoke();
    }

    /// <summary>
    /// Counts down in unscaled time, reporting the remaining seconds every frame. It ends the quiz
    /// only if it ran out while the round was still active and timed; if the loop exits because
    /// EndQuiz already ran, it just clears its handle.
    /// </summary>
    IEnumerator Timer_Co(float seconds)
    {
        float t = seconds;
        while (t > 0f && _quizActive && _timerActive)
        {
            QuizTimerUpdated?.Invoke(t);
            t -= Time.unscaledDeltaTime;
            yield return null;
        }
        // Cleared before EndQuiz, so EndQuiz does not try to stop this coroutine while it is
        // finishing.
        _timerCo = null;
        if (_quizActive && _timerActive)
        {
            QuizTimerUpdated?.Invoke(0f);
            EndQuiz();
        }
    }

    // ---------- Prompt Selection ----------
    void PickDomainAndPrompt(out string domain, out char startsWith, out string prompt, out HashSet<string> validKeysOut, out string token1, out string token2)
    {
        // Every output is assigned on every path. No candidate domain gives a null domain, a "—"
        // prompt and an empty set; a domain with no tokens accepts every entry; otherwise a token
        // or token pair is chosen.
        token1 = null; token2 = null; // default

        // Candidate domains
        var candidates = _domainCache.Values.ToList();
        // The filter compares against the doc's domain name, not its display name.
        if (allowedDomains != null && allowedDomains.Count > 0)
            candidates = candidates.Where(d => allowedDomains.Contains(d.domain, StringComparer.OrdinalIgnoreCase)).ToList();

        if (candidates.Count == 0)
        {
            domain = null; startsWith = '\0'; prompt = "—"; validKeysOut = new HashSet<string>();
            return;
        }

        // Prefill domain eagerly so we can return something even if we can't find a good token
        var dom = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        domain = dom.domain;

        // Strategy & tokens for this domain
        var strat = GetStrategyForCurrentLanguage();
        var tokens = strat.AvailableTokens(dom).ToList();
        string category = string.IsNullOrEmpty(dom.displayName) ? dom.domain : dom.displayName;

        if (tokens.Count == 0)
        {
            startsWith = '\0';
            // With no usable starting token, every entry id in the domain is valid and the prompt
            // is just the category name.
            validKeysOut = new HashSet<string>(dom.byId.Keys, StringComparer.OrdinalIgnoreCase);
            prompt = category; // e.g., "Cats"
            return;
        }

        HashSet<string> valid = null;
        string t1 = null, t2 = null;

        const int maxTries = 20;
        // Tries up to 20 random single tokens, and each one that falls short but has matches gets
        // up to 12 random partners. Example with minEntriesForPrompt 8: token A matches 5 ids and
        // partner B matches 4, so their union of 9 reaches 8 and the prompt becomes "A or B". Ids
        // present in both sets count once in the union.
        for (int tries = 0; tries < maxTries; tries++)
        {
            t1 = tokens[UnityEngine.Random.Range(0, tokens.Count)];
            var s1 = strat.BuildSet(dom, t1);
            if (s1.Count >= minEntriesForPrompt) { valid = s1; break; }

            if (s1.Count > 0)
            {
                for (int j = 0; j < 12; j++)
                {
                    var t2cand = tokens[UnityEngine.Random.Range(0, tokens.Count)];
                    // Drawing t1 again just uses up one of the 12 partner attempts.
                    if (t2cand == t1) continue;
                    var s2 = strat.BuildSet(dom, t2cand);
                    if (s2.Count == 0) continue;

                    var union = new HashSet<string>(s1, StringComparer.OrdinalIgnoreCase);
                    union.UnionWith(s2);
                    if (union.Count >= minEntriesForPrompt) { valid = union; t2 = t2cand; break; }
                }
                if (valid != null) break;
            }
        }

        // After 20 misses, the single token with the most matches wins even though it is below the
        // target. AvailableTokens only yields tokens with matches, so bestSet is non-null here and
        // t2 stays null.
        if (valid == null)
        {
            int best = -1; string bestTok = null; HashSet<string> bestSet = null;
            foreach (var t in tokens)
            {
                var s = strat.BuildSet(dom, t);
                if (s.Count > best) { best = s.Count; bestSet = s; bestTok = t; }
            }
            valid = bestSet ?? new HashSet<string>(dom.byId.Keys, StringComparer.OrdinalIgnoreCase);
            t1 = bestTok ?? t1 ?? tokens[0];
        }

        validKeysOut = valid;

        // Only the Latin strategy exposes a single-char starting letter; the others report '\0'.
        startsWith = ComputeStartsWithForUI(strat, t1);

        token1 = t1;
        token2 = t2;

        string L1 = LabelFor(strat, t1);
        string LL = (t2 == null) ? L1 : L1 + " or " + LabelFor(strat, t2);

        // This English-only prompt is replaced by the localized template in StartQuiz.
        prompt = $"{category} that start with {LL}";
    }

    private static char ComputeStartsWithForUI(IStartsWithStrategy strat, string token)
    {
        if (strat is LatinLetterStrategy && !string.IsNullOrEmpty(token))
            return token[0];
        return '\0';
    }

    private static string LabelFor(IStartsWithStrategy strat, string token) => strat.LabelFor(token);

    // ---------- Data Loading ----------
    void LoadAllDomainsForCurrentLanguageIfNeeded()
    {
        var langCode = GetCurrentLanguageCode(); // "en", "ja", "ko", "zh"
        // A locale change discards every cached domain, since their canonical keys were built for
        // the old language.
        if (!string.Equals(langCode, _loadedLang, StringComparison.OrdinalIgnoreCase))
        {
            _domainCache.Clear();
            _loadedLang = langCode;
        }

        // Load ALL TextAssets under Resources/Categories/<lang>/ and merge them
        var assets = Resources.LoadAll<TextAsset>($"Categories/{langCode}");
        // Assets are reloaded on every call, but the first-wins check below skips domains already
        // cached. The folder uses the full locale code, for example Categories/zh-CN.
        foreach (var ta in assets)
        {
            var fileName = ta.name; // e.g., "countries"
            var doc = JsonUtility.FromJson<DomainDoc>(ta.text);
            // Assets that do not parse to a doc with entries are skipped without a warning.
            if (doc == null || doc.entries == null) continue;

            // Ensure doc.domain != empty
            if (string.IsNullOrEmpty(doc.domain)) doc.domain = fileName;

            // After the default above, the key always equals doc.domain.
            var key = !string.IsNullOrEmpty(doc.domain) ? doc.domain : fileName;

            // Overwrite policy: first wins (don’t duplicate).
            if (_domainCache.ContainsKey(key)) continue;

            // index by id & canonical
            foreach (var e in doc.entries)
            {
                // Entries without an id get one derived from their text by MakeSafeId.
                if (string.IsNullOrEmpty(e.id))
                    e.id = MakeSafeId(e);

                // A later entry with the same id replaces the earlier one in byId; likewise, a
                // later entry with the same canonical form takes over that byCanonical key.
                doc.byId[e.id] = e;

                if (!string.IsNullOrWhiteSpace(e.name))
                    doc.byCanonical[CanonicalChat(e.name)] = e;

                if (!string.IsNullOrWhiteSpace(e.kana))
                    doc.byCanonical[CanonicalChat(e.kana)] = e;

                if (e.aliases != null)
                    foreach (var a in e.aliases)
                        if (!string.IsNullOrWhiteSpace(a))
                            doc.byCanonical[CanonicalChat(a)] = e;
            }

            _domainCache[key] = doc;
        }
    }

    private string GetCurrentLanguageCode()
    {
        try
        {
            var locale = LocalizationSettings.SelectedLocale;
            // Falls back to "en" when no locale is selected or the selected one has no code.
            return (locale != null && !string.IsNullOrEmpty(locale.Identifier.Code))
            ? locale.Identifier.Code : "en"; // e.g., "en", "ja", "ko", "zh-CN"
        }
        catch
        {
            // Fallback if Localization Settings aren't initialized for some reason
            return "en";
        }
    }

    // ---------- Matching ----------
    static string GetKeyIfMatches(DomainDoc doc, string canonicalInput)
    {
        // Returns the entry's id, which is set for every entry after loading, or null when the
        // input has no indexed form.
        return doc.byCanonical.TryGetValue(canonicalInput, out var e) && e != null
            ? e.id
            : null;
    }

    // ---------- Normalization / Strategies ----------
    static string Canonical(string s)
    {
        // Example: "  Blue  Jay! " trims to "Blue  Jay!", uppercases to "BLUE  JAY!", collapses to
        // "BLUE JAY!" and loses the "!", giving "BLUE JAY". Only A–Z, digits, space, apostrophe,
        // hyphen and colon survive, so accents must be stripped first.
        s = s?.Trim() ?? "";
        s = RemoveDiacritics(s).ToUpperInvariant();
        s = Regex.Replace(s, @"\s+", " ");
        s = Regex.Replace(s, @"[^A-Z0-9 '\-:]", "");
        return s;
    }

    /// <summary>
    /// Used both when indexing at load and on every chat message, so both sides must run under the
    /// same locale. The locale is read on each call.
    /// </summary>
    string CanonicalChat(string s)
    {
        s = s?.Trim() ?? "";
        if (s.Length == 0) return "";

        string lang = GetCurrentLanguageCode(); // e.g. "ja", "ko", "zh-CN"

        // --- Japanese: convert katakana -> hiragana and remove spaces/long marks
        if (lang.StartsWith("ja"))
        {
            // Convert katakana to hiragana
            var hira = ToHiraganaString(s.Normalize(NormalizationForm.FormKC));
            // remove prolonged sound mark
            hira = hira.Replace("ー", "");
            // remove spaces
            hira = Regex.Replace(hira, @"\s+", "");
            // Example: "ブルー ジェイ" becomes "ぶるじぇい": the katakana shift to hiragana, and the long
            // marks and the space vanish.
            return hira;
        }

        // --- Korean / Chinese: normalize Unicode form, collapse spaces, strip punctuation
        if (lang.StartsWith("ko") || lang.StartsWith("zh"))
        {
            // FormKC folds full-width and compatibility forms, so full-width digits become ASCII
            // digits.
            var n = s.Normalize(NormalizationForm.FormKC);
            n = Regex.Replace(n, @"\s+", " ").Trim(); // collapse whitespace
            // remove punctuation characters but keep letters/numbers/scripts
            n = Regex.Replace(n, @"[\p{P}\p{S}]+", "");
            // Punctuation and symbols are removed after whitespace is collapsed, so single
            // internal spaces remain part of the key.
            return n;
        }

        // --- Latin languages: Canonical(...) (remove diacritics, uppercase, etc.)
        return Canonical(s);
    }

    // very small kana folding (katakana -> hiragana)
    private static string ToHiraganaString(string s)
    {
        // Uses the same katakana-to-hiragana shift as JapaneseKanaStrategy, but returns null or
        // empty input unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        return new string(s.Select(ch =>
            (ch >= 0x30A1 && ch <= 0x30F6) ? (char)(ch - 0x60) : ch // katakana -> hiragana
        ).ToArray());
    }

    /// <summary>
    /// Example: "Émile Zola" loses its accent, lowercases to "emile zola" and turns each run of
    /// other characters into one hyphen, giving "emile-zola". Text with no Latin letters or digits
    /// ends up empty after the hyphens are trimmed.
    /// </summary>
    static string Kebab(string s)
    {
        s = RemoveDiacritics(s).Trim().ToLowerInvariant();
        s = Regex.Replace(s, @"[^a-z0-9]+", "-");
        return s.Trim('-');
    }

    static string RemoveDiacritics(string s)
    {
        // Null or empty input is returned unchanged; otherwise this uses the same accent stripping
        // as LatinLetterStrategy.RemoveDiacriticsSafe.
        if (string.IsNullOrEmpty(s)) return s;
        var normalized = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in normalized)
        {
            var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (uc != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Returns at the first item whose triggers include a ChatCategoriesTrigger and remembers it in
    /// quizItem for the announcement icon. When none is found, quizItem keeps its previous value.
    /// </summary>
    bool HasAnyChatCategoriesTrigger()
    {
        var im = Singleton.Instance?.itemManager;
        if (im == null) return false;
        var items = im.GetItemsAndPerks();
        if (items == null || items.Count == 0) return false;
        foreach (var it in items)
        {
            if (it == null) continue;
            if (it.triggers != null)
            {
                for (int i = 0; i < it.triggers.Count; i++)
                {
                    if (it.triggers[i] is ChatCategoriesTrigger)
                    {
                        quizItem = it;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    static bool IsTwitchModeEnabled()
    {
        var tmm = Singleton.Instance?.twitchModeManager;
        return tmm != null && tmm.IsEnabled;
    }

    /// <summary>
    /// The localized string gets an anonymous object as its single argument so named placeholders
    /// can be filled by the localization system. The Replace calls then cover templates that came
    /// back unformatted or from DefaultTemplates. "{letter}" is replaced before "{letter2}" without
    /// touching it, because "{letter2}" never contains the exact text "{letter}".
    /// </summary>
    public string GetCategoryQuizPrompt(string displayCategory, string label1, string label2 = null)
    {
        // pick single vs double item
        var loc = string.IsNullOrEmpty(label2) ? promptSingleLoc : promptDoubleLoc;

        string template = null;
        try
        {
            if (loc != null)
            {
                var args = new { category = displayCategory ?? "", letter = label1 ?? "", letter2 = label2 ?? "" };
                // Arguments is set on the shared LocalizedString field, so the values stay on it
                // until the next call.
                loc.Arguments = new object[] { args };
                template = loc.GetLocalizedString(); // e.g. "{category} that start with {letter} or {letter2}"
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CategoryQuiz] LocalizedString.GetLocalizedString failed: {ex.Message}");
            template = null;
        }

        // fallback to defaults if needed
        if (string.IsNullOrEmpty(template))
            template = string.IsNullOrEmpty(label2) ? DefaultTemplates.single : DefaultTemplates.dbl;

        // simple manual replacement as a safety net
        return template
            .Replace("{category}", displayCategory ?? "")
            .Replace("{letter}", label1 ?? "")
            .Replace("{letter2}", label2 ?? "");
    }

    /// <summary>
    /// Tries the kebab form of name, then kana, then pinyin, keeping the first that is non-empty.
    /// Failing all three, the id is a hash of the name, so two such entries with the same name get
    /// the same id.
    /// </summary>
    static string MakeSafeId(Entry e)
    {
        var id = Kebab(e.name ?? "");
        if (!string.IsNullOrEmpty(id)) return id;
        if (!string.IsNullOrEmpty(e.kana)) { id = Kebab(e.kana); if (!string.IsNullOrEmpty(id)) return id; }
        if (!string.IsNullOrEmpty(e.pinyin)) { id = Kebab(e.pinyin); if (!string.IsNullOrEmpty(id)) return id; }
        return "id-" + StableHash8(e.name ?? "");
    }

    static string StableHash8(string s)
    {
        // SHA-1 serves only as a deterministic digest, so the same name gives the same id on every
        // run; its first 8 bytes print as 16 lowercase hex chars.
        using var sha = SHA1.Create();
        var bytes = Encoding.UTF8.GetBytes(s);
        var hash = sha.ComputeHash(bytes);
        // first 8 bytes -> 16 hex chars
        var sb = new StringBuilder(16);
        for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }

    // --- Public helper: a random valid answer for the current prompt ---
    public string TryGetRandomValidAnswer()
    {
        // Returns null outside an active quiz. Only the first 64 eligible ids in byId order are
        // collected, so the random pick comes from that prefix. A null prompt set counts as
        // accepting every id.
        if (!_quizActive) return null;
        if (string.IsNullOrEmpty(currentDomain)) return null;
        if (!_domainCache.TryGetValue(currentDomain, out var doc) || doc == null || doc.entries == null) return null;

        // Gather valid answers for this prompt
        var valid = new List<string>(64);
        foreach (var kv in doc.byId)
        {
            var key = kv.Key;
            if (string.IsNullOrEmpty(key)) continue;

            // If we de-dupe answers, skip keys already used
            if (requireUniqueAnswersPerBoard && _usedKeysThisBoard.Contains(key)) continue;

            // Must be part of the acceptable set for this prompt
            if (_validKeysThisPrompt == null || _validKeysThisPrompt.Contains(key))
                valid.Add(key);

            // tiny cap so we don't build a huge list every call
            if (valid.Count >= 64) break;
        }

        if (valid.Count == 0)
            return null;

        // Returns the entry's name, which is null or empty if the JSON had none.
        var pickedKey = valid[UnityEngine.Random.Range(0, valid.Count)];
        if (!doc.byId.TryGetValue(pickedKey, out var entry) || entry == null)
            return null;

        // Prefer the display name
        return entry.name;
    }

    // A random WRONG answer for typo/distractor logic
    public string TryGetRandomWrongAnswer()
    {
        // Works even when no quiz is active. It draws from the first 64 ids outside the current
        // valid set, or from the first 64 ids overall when that set is null. It returns null when
        // every id is valid, such as after the no-token fallback in PickDomainAndPrompt.
        if (string.IsNullOrEmpty(currentDomain)) return null;
        if (!_domainCache.TryGetValue(currentDomain, out var doc) || doc == null || doc.entries == null) return null;

        var pool = new List<string>(64);
        foreach (var kv in doc.byId)
        {
            var key = kv.Key;
            if (string.IsNullOrEmpty(key)) continue;

            bool isValid = (_validKeysThisPrompt != null && _validKeysThisPrompt.Contains(key));
            if (!isValid) pool.Add(key);

            if (pool.Count >= 64) break;
        }
        if (pool.Count == 0) return null;

        var pickedKey = pool[UnityEngine.Random.Range(0, pool.Count)];
        if (!doc.byId.TryGetValue(pickedKey, out var entry) || entry == null)
            return null;

        return entry.name;
    }

    /// <summary>
    /// Marks the avatar in every case. During a bounce the answer is credited at once; otherwise it
    /// is parked as a brain stack until the next bounce.
    /// </summary>
    private void HandleCorrectAnswerDuringShot(ChatterAvatar avatar, string answerDisplayName)
    {
        avatar?.MarkAnswerAccepted();

        if (_ballIsBouncing)
        {
            // Immediate — treat as an immediate consume/reward event for UI listeners.
            InvokeBrainStackConsumed(avatar, answerDisplayName);
            return;
        }

        AddBrainStack(avatar, answerDisplayName);
    }

    private void InvokeBrainStackConsumed(ChatterAvatar avatar, string answerText)
    {
        OnBrainStackConsumed?.Invoke(avatar, answerText);
        OnAnswerAccepted?.Invoke(avatar, answerText);
    }

    private void AddBrainStack(ChatterAvatar avatar, string answerText)
    {
        // A null avatar is dropped without credit.
        if (avatar == null) return;

        // If no stack prefab or anchor set up, just treat it as an immediate "consumed" credit.
        if (brainStackObject == null || avatar.brainStackTransform == null)
        {
            InvokeBrainStackConsumed(avatar, answerText);
            return;
        }

        // The stack key falls back from the avatar's user name to its chatter info and finally to
        // its instance ID, so every avatar gets some key.
        string login = avatar._userName;
        if (string.IsNullOrEmpty(login) && avatar.chatterInfo != null)
            login = avatar.chatterInfo.username;
        if (string.IsNullOrEmpty(login))
            login = avatar.GetInstanceID().ToString();

        if (!_brainStacks.TryGetValue(login, out var info) || info == null)
        {
            info = new BrainStackInfo
            {
                login = login,
                avatar = avatar,
                stackObjects = new List<GameObject>(),
                answers = new List<string>()
            };
            _brainStacks[login] = info;
        }
        else
        {
            // Refreshes the avatar reference in case this login's avatar object changed.
            info.avatar = avatar;
        }

        var pos = avatar.brainStackTransform.position;
        // World position is kept when parenting, so the object stays where it spawned and then
        // follows the anchor. A null spawn is still recorded, which keeps the two lists parallel.
        var go = brainStackObject.Spawn(pos, Quaternion.identity);
        if (go != null)
            go.transform.SetParent(avatar.brainStackTransform, true);

        info.stackObjects.Add(go);
        info.answers.Add(answerText);
    }

    private void KillStackObject(GameObject go)
    {
        if (go == null) return;

        // Objects with a SpawnedGameObject component are killed through it; anything else is only
        // deactivated.
        var sgo = go.GetComponent<SpawnedGameObject>();
        if (sgo != null) { sgo.Kill(); return; }
        go.SetActive(false);
    }

    /// <summary>
    /// Releases one stored answer per step. Each pass pops the newest answer from the first
    /// non-empty stack in enumeration order, kills its object, raises both answer events and then
    /// waits brainStackConsumeDelay, so one chatter's stack drains fully before the next. With the
    /// default 0.2 seconds, five stored answers take about one second. The loop stops when the
    /// bounce ends, nothing is left or a pass consumes nothing.
    /// </summary>
    private System.Collections.IEnumerator ConsumeBrainStacksWhileBallIsBouncing_Co()
    {
        while (_ballIsBouncing && _brainStacks.Count > 0)
        {
            // Works on a snapshot because entries are removed from the dictionary inside the loop.
            var allStacks = _brainStacks.Values.ToList();
            bool consumedAny = false;

            foreach (var stack in allStacks)
            {
                if (stack == null) continue;
                if (stack.stackObjects == null || stack.answers == null) continue;

                // An empty stack found here is removed and the pass moves on.
                int idx = stack.stackObjects.Count - 1;
                if (idx < 0)
                {
                    if (!string.IsNullOrEmpty(stack.login))
                        _brainStacks.Remove(stack.login);
                    continue;
                }

                var go = stack.stackObjects[idx];
                stack.stackObjects.RemoveAt(idx);

                // Guards against the two lists having different lengths; a missing answer is
                // reported as null text.
                string answerText = idx < stack.answers.Count ? stack.answers[idx] : null;
                if (idx < stack.answers.Count) stack.answers.RemoveAt(idx);

                KillStackObject(go);

                if (stack.avatar != null)
                    InvokeBrainStackConsumed(stack.avatar, answerText);

                if (stack.stackObjects.Count == 0 && !string.IsNullOrEmpty(stack.login))
                    _brainStacks.Remove(stack.login);

                consumedAny = true;
                break;
            }

            if (!consumedAny) break;

            if (brainStackConsumeDelay > 0f)
                yield return new WaitForSeconds(brainStackConsumeDelay);
            else
                yield return null;
        }

        // Clearing the handle lets HandleBounceEnter start a new consumer later.
        _consumeStacksCo = null;
    }

    /// <summary>
    /// On leaving the game state machine, every stored stack object is killed, the records are
    /// cleared and any live quiz is ended, so stored answers from this game are never credited.
    /// </summary>
    private void OnExitingGameStateMachine()
    {
        if (_consumeStacksCo != null)
        {
            StopCoroutine(_consumeStacksCo);
            _consumeStacksCo = null;
        }

        _ballIsBouncing = false;

        foreach (var kvp in _brainStacks)
        {
            var info = kvp.Value;
            if (info?.stackObjects == null) continue;
            for (int i = 0; i < info.stackObjects.Count; i++)
            {
                var go = info.stackObjects[i];
                if (go == null) continue;
                KillStackObject(go);
            }
        }

        _brainStacks.Clear();
        if (_quizActive) EndQuiz();
    }

}
