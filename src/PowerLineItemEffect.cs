using UnityEngine;
using UnityEngine.Localization;

public class PowerLineItemEffect : ItemEffect
{
    [Header("Prefabs")]
    [Tooltip("Pooled PowerLine prefab (must include LineRenderer + PowerLine).")]
    public PooledObjectData powerLinePrefab;

    [Tooltip("Pulse prefab assigned onto each spawned PowerLine.")]
    public PooledObjectData pulsePrefab;

    [Header("Tag Multiplier")]
    [Tooltip("If true, multiply bonkerPower by the number of items with 'multiplyTag' in inventory.")]
    public bool multiplyByTag;

    [Tooltip("Tag to count when multiplyByTag is enabled.")]
    public SpecialTag multiplyTag;

    [Header("Behavior")]
    [Tooltip("Base bonk power applied by each pulse (before any multipliers).")]
    public double bonkerPower = 10;

    [Tooltip("Pulses per second emitted by each PowerLine.")]
    [Min(0f)]
    public float pulsesPerSecond = 1.5f;
    // runtime state (A then B → spawn line A-B, B becomes the new A)
    private GameObject lastObj;
    private Vector2 lastPoint;
    private bool hasA;
    
    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (tc == null || tc.collidedObject == null) return;

        // Case 1: We think we have A, but A's GO is gone → rebase and continue
        if (hasA && lastObj == null)
        {
            hasA = false;
            lastObj = null;
        }

        // First valid object
        if (!hasA)
        {
            hasA = true;
            lastObj = tc.collidedObject;
            lastPoint = tc.point;
            return;
        }

        // Same object → just slide the A-anchor to the newest point
        if (tc.collidedObject == lastObj)
        {
            lastPoint = tc.point;
            return;
        }

        // Different object → B; spawn A-B, then B becomes new A
        Vector2 b = tc.point;
        // Each new line starts at the last recorded point and becomes the next anchor, chaining
        // A-B, B-C and so on.
        SpawnPowerLine(lastPoint, b);
        lastObj = tc.collidedObject;
        lastPoint = b;
        hasA = true;
    }

    private int GetTagCount()
    {
        if (!multiplyByTag) return 1;

        var im = Singleton.Instance?.itemManager;
        // With no item manager the multiplier falls back to 1; with zero tagged items it is 0,
        // giving zero-power pulses.
        if (im == null) return 1;
        
        // Count BOTH normal items and perks
        return im.GetItemTagCount(multiplyTag, includeNormalItems: true, includePerks: true);
    }

    private void SpawnPowerLine(Vector2 a, Vector2 b)
    {
        if (powerLinePrefab == null) return;

        var go = powerLinePrefab.Spawn(a, default);
        // The implicit bool check also treats a destroyed object as missing.
        if (!go) return;

        var pl = go.GetComponent<PowerLine>();
        if (!pl)
        {
            Debug.LogWarning("[PowerLineItemEffect] PowerLine prefab is missing the PowerLine component.");
            return;
        }

        // assign pulse prefab for PowerLine → Pulse
        if (pulsePrefab != null) pl.pulsePrefab = pulsePrefab;

        // apply tag-based multiplier (if configured)
        var count = (float)GetTagCount();
        var power = bonkerPower * count;

        // initialize the line. PowerLine handles raycasting, pulses, and UI links.
        pl.InitializeLine(a, b, power, pulsesPerSecond);
    }

    public override string GetDescription() {
        var loc = description;
        if (multiplyByTag) loc = descriptionTag;
        loc.amount = pulsesPerSecond;
        loc.amount2 = (float)bonkerPower;
        loc.specialTag = multiplyTag;
        return loc.GetDescription();
    }

    static SmartDescription description = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "powerLine.desc")
    };
    
    static SmartDescription descriptionTag = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "powerLineTag.desc")
    };
}
