/*
 * Shows a short typewriter notification, with an optional sprite, whenever a prediction starts
 * (for 9 seconds) or resolves (for 3.5 seconds), then fades its canvas group to transparent.
 * ShowNotification replaces any running show routine, and the new routine stops a pending fade
 * before making the group opaque. Because of this, a new message is never faded out by an earlier
 * message's timer.
 */
using System.Collections;
using Febucci.UI;
using Febucci.UI.Core;
using Febucci.UI.Examples;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

    public class Twitch_GeneralUI : MonoBehaviour
    {
        [Header("Notification (UIManager pattern)")]
        [SerializeField] private TMP_Text                notificationText;
        [SerializeField] private CanvasGroup             notificationCanvasGroup;
        [SerializeField] private TypewriterByCharacter   notificationTextTypewriter;
        [SerializeField] private GameObject              notificationSpriteFrame;
        [SerializeField] private Image                   notificationSpriteImage;
        [SerializeField] private MMF_Player              notificationFeel;


        /// <summary>
        /// Handles to the running show and fade coroutines; a new notification replaces them rather
        /// than queuing, so only the latest notification's timing applies.
        /// </summary>
        private Coroutine _showRoutine;
        private Coroutine _fadeRoutine;



        void OnEnable()
        {
            // Start hidden
            if (notificationCanvasGroup != null) notificationCanvasGroup.alpha = 0f;
            
            Twitch_BonkScoreOverUnderPrediction.OnPredictionStarted += HandlePredictionStarted;
            Twitch_BonkScoreOverUnderPrediction.OnPredictionResolved += HandlePredictionResolved;
        }

        void OnDisable()
        {
            // Unsubscribe from all events
            Twitch_BonkScoreOverUnderPrediction.OnPredictionStarted -= HandlePredictionStarted;
            Twitch_BonkScoreOverUnderPrediction.OnPredictionResolved -= HandlePredictionResolved;
        }
        
        void HandlePredictionStarted(string startText, double lastRoundScore, double targetScore)
        {
            ShowNotification(startText, 9f, null);
        }

        void HandlePredictionResolved(string winnerText, bool overWins, double finalScore, double targetScore)
        {
            ShowNotification(winnerText, 3.5f, null);
        }
        
        /// <summary>
        /// Length of the fade that starts after the display duration; a value of 0 or less skips
        /// the fade and leaves the notification opaque.
        /// </summary>
        [Header("Fade Settings")]
        [Tooltip("Default fade-out duration used when ShowNotification is called with a duration.")]
        [SerializeField] private float fadeOutSeconds = 1f;

        /// <summary>
        /// Show the notification, then fade it out after the given duration.
        /// </summary>
        public void ShowNotification(string text, float durationSeconds = 5f, Sprite sprite = null)
        {
            
            // Stopping the old routine does not stop a fade it already started; the new routine
            // stops that fade itself.
            if (_showRoutine != null) StopCoroutine(_showRoutine);
            _showRoutine = StartCoroutine(ShowNotificationCoroutine(text, durationSeconds, sprite));
        }
        
        
        IEnumerator ShowNotificationCoroutine(string text, float durationSeconds, Sprite sprite = null)
        {
            // A null sprite hides the frame and clears the image, so a previous notification's
            // sprite never carries over.
            if (sprite != null)
            {
                notificationSpriteFrame.SetActive(true);
                notificationSpriteImage.sprite = sprite;
            }
            else
            {
                notificationSpriteFrame.SetActive(false);
                notificationSpriteImage.sprite = null;
            }
            
            if (_fadeRoutine != null)
            {
                StopCoroutine(_fadeRoutine);
                _fadeRoutine = null;
            }
            
            if (notificationText != null)
                notificationText.SetText("");

            // The cleared text stays for one frame before the group turns opaque and the
            // typewriter starts the new text.
            yield return null;

            if (notificationText != null)
                notificationText.gameObject.SetActive(true);

            if (notificationCanvasGroup != null)
                notificationCanvasGroup.alpha = 1f;

            if (notificationTextTypewriter != null)
                notificationTextTypewriter.ShowText(text);
            
            
            // play any feel
            
            if (notificationFeel != null)
                notificationFeel.PlayFeedbacks();
            
            
            // The fade begins durationSeconds after the typewriter was started.
            yield return new WaitForSeconds(durationSeconds);
            
            _fadeRoutine = StartCoroutine(FadeOutCanvasGroup(notificationCanvasGroup, fadeOutSeconds));
        }

        /// <summary>
        /// Static, so it runs only through a caller's StartCoroutine; here that caller is this
        /// component, and stopping _fadeRoutine ends it.
        /// </summary>
        static IEnumerator FadeOutCanvasGroup(CanvasGroup cg, float seconds)
        {
            if (cg == null || seconds <= 0f) yield break;

            float t = 0f;
            float start = cg.alpha;

            while (t < seconds)
            {
                t += Time.deltaTime;
                // Interpolates from the alpha at fade start; with seconds 1 and start 1, the alpha
                // is 0.75 after 0.25 s. Lerp clamps its factor, and the assignment after the loop
                // sets exactly 0.
                float p = Mathf.Lerp(start, 0f, t / seconds);
                cg.alpha = p;
                yield return null;
            }

            cg.alpha = 0f;
        }


    }
