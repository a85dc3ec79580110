/*
 * Per-chatter record holding name, last-spoke time, linked avatar, skin, score, crown flag and a
 * capped chat log that is not serialized.
 */
using System;
using UnityEngine;

[System.Serializable]
public class ChatterInfo
{
    public string username;
    public float lastSpokeAt;
    public ChatterAvatar avatar;
    public Skin skin;
    public int score;
    public bool hasCrown;
    /// <summary>
    /// Excluded from serialization and null until EnsureLog creates it.
    /// </summary>
    [NonSerialized]
    public RollingLog<ChatEvent> chatLog;

    public bool realChatter = true; // false if system pet or other fake chatter

    public enum MessageKind : byte { Chat, Cheer, Sub, Redeem, System }

    [Serializable]
    public struct ChatEvent
    {
        public float time;
        public MessageKind kind;
        public string shortText;   // keep it tiny
    }

    /// <summary>
    /// Creates the log only once; later calls ignore their capacity.
    /// </summary>
    public void EnsureLog(int capacity)
    {
        if (chatLog == null) chatLog = new RollingLog<ChatEvent>(capacity);
    }
}
