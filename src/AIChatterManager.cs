using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

/// <summary>
/// Keeps the simulated chatters. Each gets a login, skin and join notice, talks on a random
/// cadence, and answers quizzes while one runs.
/// </summary>
public class AIChatterManager : MonoBehaviour
{
    [Serializable]
    public struct AIChatterParams
    {
        [Range(0f, 1f)] public float intelligence01;
        /// <summary>
        /// Enforced only by the inspector. Code paths still clamp to 0.1 s in AddAIChatter.
        /// </summary>
        [Min(0.25f)]   public float quizSecondsPerAnswer;
        public string forcedLogin;
        public AIChatterArchetype forcedArchetype;
    }

    [Header("Refs")]
    public AIChatterArchetypeDatabase archetypeDb;
    
    private ChatterManager _cm;
    public LocalizedString chatterJoinedLoc;

    [Header("Idle Chatter")]
    public Vector2 idleSpeakIntervalSeconds = new Vector2(15f, 20f);
    

    // id -> AI state
    private readonly Dictionary<string, AIChatter> _byId = new(StringComparer.Ordinal);

    bool _quizActive;
    // reusable scratch list for tick (to avoid changing enumerator + alloc)
    private readonly List<string> _scratch = new List<string>();

    void OnEnable()
    {
        // Cache a reference to ChatterManager
        _cm = Singleton.Instance?.chatterManager;

        CategoryQuizManager.QuizStartedEvent += OnQuizStarted;
        CategoryQuizManager.QuizEndedEvent += OnQuizEnded;
        RunManager.RunEndedEvent += HandleRunEnded;

    }

    void OnDisable()
    {
        CategoryQuizManager.QuizStartedEvent -= OnQuizStarted;
        CategoryQuizManager.QuizEndedEvent -= OnQuizEnded;
        RunManager.RunEndedEvent -= HandleRunEnded;
        
    }

    void Update()
    {
        if (PauseManager.IsPaused()) {return;}
        
        // Unscaled time keeps chatter at its pace under a slowed Time.timeScale. Only an explicit
        // pause stops it.
        float dt = Time.unscaledDeltaTime;

        // Idle periodic chatter
        foreach (var kv in _byId)
        {
            var ai = kv.Value;
            ai.nextTalkAt -= dt;

            // Rescheduling from a fresh random value drops any overshoot: a countdown at -0.3
            // becomes 15–20 s again, not 14.7–19.7 s.
            if (ai.nextTalkAt <= 0f)
            {
                // reschedule first (avoids large backlog if we overshoot)
                ai.nextTalkAt = UnityEngine.Random.Range(idleSpeakIntervalSeconds.x, idleSpeakIntervalSeconds.y);
                // speak if we have a line
                SendAIMessage(ai);
            }
        }

        // Quiz “thinking”
        if (_quizActive)
        {
            foreach (var kv in _byId)
            {
                var ai = kv.Value;
                ai.quizCountdown -= dt;

                if (ai.quizCountdown <= 0f)
                {
                    // Same floor as in AddAIChatter. An AI with secondsPerAnswer 2 answers about
                    // every 2 s for as long as the quiz runs.
                    ai.quizCountdown = Mathf.Max(0.1f, ai.secondsPerAnswer);
                    TryAnswerQuiz(ai);
                }
            }
        }
    }

    /// <summary>
    /// Adds an AI chatter and returns its internal id.
    /// </summary>
    public string AddAIChatter(AIChatterParams acp, AIChatterArchetype forcedArchetype = null)
    {
        // Lazy resolve if OnEnable hasn't happened yet
        if (_cm == null) _cm = Singleton.Instance?.chatterManager;

        // Pick archetype
        AIChatterArchetype arch =
            forcedArchetype != null ? forcedArchetype :
            (archetypeDb != null ? archetypeDb.Pick() : null);
        if (arch == null)
        {
            Debug.LogWarning("[AIChatterManager] No archetype provided or available in database; using generic AI chatter.");
        }
        
        // Name/login
        string baseName = MakeRandomLogin(arch);

        // Build fake chatter and inject via ChatterManager
        // (fields beyond these have defaults, so we can skip other stuff.)
        var chatter = new ChatterInfo
        {
            username = baseName,
            lastSpokeAt = Time.unscaledTime,
            realChatter = false,
        };

        // Skin
        var skin = arch?.PickSkin();
        if (skin == null)
            skin = _cm != null ? _cm.PickRandomSkin() : null;
        chatter.skin = skin;
        // The log is sized before the chatter is handed to ChatterManager, so pushes in
        // SendAIMessage find it ready.
        EnsureChatLog(chatter);
        _cm?.InjectExternalChatter(chatter);

        // Register AI-specific state
        float timePerAnswer = Mathf.Max(0.1f, acp.quizSecondsPerAnswer);
        float nextTalk = UnityEngine.Random.Range(idleSpeakIntervalSeconds.x, idleSpeakIntervalSeconds.y);


        var ai = new AIChatter
        {
            id = Guid.NewGuid().ToString("N"),
            login = baseName,
            chatter = chatter,
            intelligence01 = Mathf.Clamp01(acp.intelligence01),
            secondsPerAnswer = timePerAnswer,
            nextTalkAt = nextTalk,
            quizCountdown = _quizActive ? timePerAnswer : 0f, // seed for quiz tick
            archetype = arch
        };
        _byId[ai.id] = ai;

        // Speak immediately so they appear in the UI, then start cadence
        SendAIMessage(ai);

        var desc = chatterJoinedLoc;
        // Reuses the "name" variable on this shared LocalizedString, so each join overwrites it
        // instead of adding a second entry.
        if (desc.TryGetValue("name", out var nameVariable) && nameVariable is StringVariable nameString)
            nameString.Value = ai.login;
        else
            desc.Add("name", new StringVariable { Value = ai.login });
        string message = desc.GetLocalizedString();
        Singleton.Instance.twitchGeneralUI.ShowNotification(message, 4, chatter.skin?.downSprite);

        return ai.id;
    }

    public void RemoveAIChatter(string id)
    {
        if (string.IsNullOrEmpty(id)) return;

        if (_byId.TryGetValue(id, out var ai))
        {
            // Remove from ChatterManager so all UI/logic consumers drop the AI
            if (_cm == null) _cm = Singleton.Instance?.chatterManager;
            // ChatterManager is addressed by login, not by the internal id.
            _cm?.RemoveExternalChatter(ai.login);

            _byId.Remove(id);
        }
    }

    /// <summary>Speaks a random archetype blurb (localized).</summary>
    void SendAIMessage(AIChatter aic)
    {
        var line = aic.archetype?.PickRandomLine();
        if (string.IsNullOrEmpty(line)) return;
        SendAIMessage(aic.login, line);
    }

    public void SendAIMessage(string login, string text)
    {
        // A blank login or blank text publishes nothing.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(text)) return;

        // keep ChatterInfo freshness
        if (_cm != null && _cm.TryGetChatter(login, out var ch))
        {
            ch.lastSpokeAt = Time.unscaledTime;
            EnsureChatLog(ch);
            ch.chatLog.Push(new ChatterInfo.ChatEvent
            {
                time = Time.unscaledTime,
                kind = ChatterInfo.MessageKind.Chat,
                shortText = text.Length > 64 ? text.Substring(0, 64) : text
            });
        }

        // publish as normal chat
        TwitchChatMessageListener.OnChatMessage?.Invoke(login, text);
    }
    
    private void OnQuizStarted()
    {
        _quizActive = true;

        // Seed each AI's per-category countdown (uses secondsPerAnswer)
        foreach (var kv in _byId)
        {
            var ai = kv.Value;
            ai.quizCountdown = Mathf.Max(0.1f, ai.secondsPerAnswer);
        }
    }

    private void OnQuizEnded()
    {
        _quizActive = false;
    }

    void TryAnswerQuiz(AIChatter ai)
    {
        CategoryQuizManager quiz = Singleton.Instance.categoriesQuizManager;
        if (quiz == null) return;

        // Random.value lies in [0,1], so intelligence01 0.7 gives about 70% valid answers and 1
        // always answers validly.
        bool intelligentMove = UnityEngine.Random.value <= ai.intelligence01;
        string msg = null;
        if (intelligentMove) msg = quiz.TryGetRandomValidAnswer();
        else msg = quiz.TryGetRandomWrongAnswer();
        // Null or empty means no answer this round. The countdown has already been reset.
        if (!string.IsNullOrEmpty(msg))
            SendAIMessage(ai.login, msg);
        
    }
    
    void EnsureChatLog(ChatterInfo ci)
    {
        int size = 64;
        try { ci.EnsureLog(size); } catch { ci.EnsureLog(size); }
    }

    string MakeRandomLogin(AIChatterArchetype arch)
    {
        // "Big Bob" becomes "big_bob" plus 0–999, e.g. "big_bob417". Without an archetype the base
        // is "goblin".
        var baseName = (arch != null ? arch.PickName() : "goblin").ToLowerInvariant().Replace(' ', '_');

        return $"{baseName}{UnityEngine.Random.Range(0, 1000)}";
    }

    void HandleRunEnded()
    {
        RemoveAllAIChatters();
    }
    
    /// <summary>Removes all active AI chatters from ChatterManager and clears them from the UI.</summary>
    public void RemoveAllAIChatters()
    {
        if (_byId.Count == 0) return;

        // copy ids because RemoveAIChatter() mutates _byId
        _scratch.Clear();
        foreach (var kv in _byId) _scratch.Add(kv.Key);

        for (int i = 0; i < _scratch.Count; i++)
            RemoveAIChatter(_scratch[i]);

        _scratch.Clear();
    }

    private class AIChatter
    {
        public string id;                 // internal guid
        public string login;              // chat name
        public ChatterInfo chatter;       // inserted into ChatterManager
        public float intelligence01;      // stable for this AI
        public float secondsPerAnswer;    // from params.quizSecondsPerAnswer
        public float nextTalkAt;          // countdown to next blurb
        public float quizCountdown;       // countdown to next quiz answer
        public AIChatterArchetype archetype; // optional pools (names/skins/lines)
    }
}
