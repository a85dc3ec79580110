// Stand-in for More Mountains' Feel package: MoreMountains.Feedbacks.MMF_Player (plays its list of feedbacks:
// counts plays, IsPlaying for its TotalDuration on the frame loop, raises its events; nothing is animated).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace MoreMountains.Feedbacks
{
    [System.Serializable]
    public class MMF_Feedback
    {
        public bool Active = true;
        public float FeedbackDuration;
    }

    [System.Serializable]
    public class MMFeedbacksEvents
    {
        public UnityEvent OnPlay = new UnityEvent();
        public UnityEvent OnComplete = new UnityEvent();
        public UnityEvent OnStop = new UnityEvent();
    }

    public class MMF_Player : MonoBehaviour
    {
        public List<MMF_Feedback> FeedbacksList = new List<MMF_Feedback>();
        public MMFeedbacksEvents Events = new MMFeedbacksEvents();

        Coroutine routine;
        bool playing;
        float endTime;

        // Playing until its duration has passed (even when the object was disabled meanwhile and no
        // completion came).
        public bool IsPlaying => playing && Time.time < endTime;
        public int PlayCount { get; private set; }
        public Vector3 LastPlayPosition { get; private set; }
        public float LastPlayIntensity { get; private set; } = 1f;

        // Feedbacks play side by side, so the player lasts as long as its longest active feedback.
        public float TotalDuration
        {
            get
            {
                float d = 0f;
                foreach (var f in FeedbacksList) if (f != null && f.Active) d = Mathf.Max(d, f.FeedbackDuration);
                return d;
            }
        }

        public void PlayFeedbacks() => PlayFeedbacks(transform.position);

        public void PlayFeedbacks(Vector3 position, float feedbacksIntensity = 1f, bool forceChangeDirection = false)
        {
            if (!isActiveAndEnabled) return;
            if (routine != null) StopCoroutine(routine);
            routine = null;
            PlayCount++;
            LastPlayPosition = position;
            LastPlayIntensity = feedbacksIntensity;
            playing = true;
            float duration = TotalDuration;
            endTime = Time.time + duration;
            Events.OnPlay.Invoke();
            if (duration > 0f) routine = StartCoroutine(PlayRoutine(duration));
            else Complete();
        }

        public void StopFeedbacks()
        {
            if (!IsPlaying) return;
            if (routine != null) StopCoroutine(routine);
            routine = null;
            playing = false;
            Events.OnStop.Invoke();
        }

        IEnumerator PlayRoutine(float duration)
        {
            yield return new WaitForSeconds(duration);
            routine = null;
            Complete();
        }

        void Complete()
        {
            playing = false;
            Events.OnComplete.Invoke();
        }
    }
}

namespace MoreMountains.Tools
{
    // The game imports this namespace of Feel but takes no type from it; the namespace needs a type to exist.
    internal static class NamespaceMarker { }
}
