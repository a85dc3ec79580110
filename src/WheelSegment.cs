/*
 * Serializable data for one wheel slice: display text (plain and localized), an optional dialogue
 * task, text and background colors, a relative weight, and a text prefix.
 */
using UnityEngine;
using TMPro;

[System.Serializable]
public class WheelSegment
{
    [Tooltip("Label to display and return on land")]
    public string label;
    
    public UnityEngine.Localization.LocalizedString labelLoc;
    
    [SerializeReference] public DialogueTask taskOnWin;

    [Tooltip("Color for this segment's text and delimiter line")]
    public Color color = Color.white;

    [Tooltip("Background fill color for this slice.")]
    public Color backgroundColor = Color.clear;

    [Tooltip("Relative weight of this segment (proportional slice size)")]
    public float weight = 1f;

    public string textPrefix = "";
}
