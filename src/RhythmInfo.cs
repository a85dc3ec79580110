/*
 * Describes one song's chart setup: its FMOD event, tempo, audio offset and MIDI charts ordered
 * easiest to hardest, where any requested difficulty is clamped into range before bytes are read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RhythmInfo
{
    [Header("Identification")]
    public FMODUnity.EventReference fmodEvent;

    [Header("Timing")]
    public float bpm = 120f;
    [Tooltip("Chart ↔ audio alignment (sec). Positive = notes later.")]
    public float offsetSeconds = 0f;

    [Header("Charts (easy → hard)")]
    [Tooltip("Provide MIDI files in ascending difficulty order (index 0 = easiest).")]
    public List<TextAsset> midiFiles = new List<TextAsset>();

    public bool HasAnyChart => midiFiles != null && midiFiles.Count > 0;

    public int ClampDifficulty(int difficulty)
    {
        if (!HasAnyChart) return 0;
        if (difficulty < 0) return 0;
        // Indices past the end map to the hardest chart, e.g. 5 with three files gives 2.
        if (difficulty >= midiFiles.Count) return midiFiles.Count - 1;
        return difficulty;
    }

    /// <summary>Get raw bytes for the selected difficulty (0..Count-1).</summary>
    public byte[] GetMidiBytes(int difficulty)
    {
        if (!HasAnyChart) return null;
        int idx = ClampDifficulty(difficulty);
        var asset = midiFiles[idx];
        // Null when the chosen slot holds no asset.
        return asset ? asset.bytes : null;
    }
}
