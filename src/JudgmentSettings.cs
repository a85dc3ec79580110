/*
 * Serializable data describing one judgment grade: its enum identity, feedback sound and pooled
 * effect, localized singular and plural floater names with a color, a timing window in seconds,
 * and the bonk power applied on a hit.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Central place to describe a judgment.
/// </summary>
[Serializable]
public class JudgmentSettings
{
    public enum JudgmentEnum { perfect, great, good, miss }
    
    [Tooltip("Human-friendly name (e.g., PERFECT / GREAT / GOOD / MISS).")]
    public JudgmentEnum judgment;
    
    [Header("Feedback")]
    public SFXInfo sfx;
    public PooledObjectData vfx;
    [Header("Floater")]
    public LocalizedString judgmentNameSingular;
    public LocalizedString judgmentNamePlural;
    [Tooltip("Timing window in seconds (|hitTime - targetTime| <= window). Not used for MISS.")]
    public float window = 0.080f;
    public Color floaterColor = Color.white;

    [Header("Gameplay")]
    [Tooltip("Bonk power applied on hit (ignored for MISS).")]
    public float bonkPower = 1.0f;
}
