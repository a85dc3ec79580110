/*
 * Defines one character skin as an editor-created asset. It holds the names, description, unlock
 * settings and cost, plus sprites for dialogue, the four static facings, run status animations and
 * four-direction walk cycles. Nothing in this class reads or checks the data; it is plain
 * serialized configuration.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Skin", menuName = "Scriptable Objects/Skin")]
public class Skin : ScriptableObject
{
    public string displayName;
    public string dataName;

    [TextArea]
    public string description;

    public bool unlockedByDefault;
    /// <summary>
    /// Price of the skin in metacurrency, set next to unlockedByDefault.
    /// </summary>
    public MetacurrencyCost cost;

    // ------------------------
    // Dialogue / Character
    // ------------------------
    public Sprite dialogueSprite;

    // Roulette / non-walk directional placeholders
    public Sprite upSprite;
    public Sprite downSprite;
    public Sprite leftSprite;
    public Sprite rightSprite;

    // Run sim status animations
    [Header("Run Character Animation Sprites")]
    public Sprite[] idleSprites;
    public Sprite[] happySprites;
    public Sprite[] sadSprites;
    public Sprite[] celebratingSprites;

    // ------------------------
    // Walk animation (overworld)
    // ------------------------
    [Header("Overworld Walk Animation (Per Direction)")]
    [Tooltip("4-frame walk cycle facing DOWN.")]
    public Sprite[] walkDownSprites;
    [Tooltip("4-frame walk cycle facing UP.")]
    public Sprite[] walkUpSprites;
    [Tooltip("4-frame walk cycle facing LEFT.")]
    public Sprite[] walkLeftSprites;
    [Tooltip("4-frame walk cycle facing RIGHT.")]
    public Sprite[] walkRightSprites;

    // ------------------------
    // Requirements (polymorphic)
    // ------------------------
    [SerializeReference]
    public List<Requirement> requirements = new List<Requirement>();

    /// <summary>
    /// Starts at zero, so there is no offset unless one is set on the asset.
    /// </summary>
    public Vector2 offsetForGameView = Vector2.zero;
}
