using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Numbered target. A bonk plays attempt feedback and, until confirmed, reports its index; only
/// ConfirmHit marks it hit.
/// </summary>
public class OrderedBonkable : MonoBehaviour, IBonkable
{
    public delegate void OrderedBonkableDelegate(int index);
    /// <summary>
    /// Static, so one subscriber hears every instance; the index tells them apart.
    /// </summary>
    public static event OrderedBonkableDelegate OrderedBonkableHitEvent;

    [Header("Identity")]
    [Tooltip("0-based order index; the TMP will display (index+1).")]
    public int index;

    [Header("Display")]
    public TMP_Text orderText;

    [Tooltip("Optional: any sprites you want tinted active/inactive along with the TMP color.")]
    public SpriteRenderer[] spritesToTint;

    [Header("Visual State")]
    [Tooltip("Color used when this is the NEXT one to hit.")]
    public Color activeColor = Color.white;

    [Tooltip("Color used when this is NOT the next one to hit.")]
    public Color inactiveColor = new Color(0.6f, 0.6f, 0.6f, 1f);

    [Tooltip("If true, we hide the order text (and optionally other visuals) when CONFIRMED correct.")]
    public bool markHitByDisabling = true;

    [Header("FX (On Bonk Attempt)")]
    public PooledObjectData bonkVFX;
    public SFXInfo bonkSFX;
    public MMF_Player bonkFeel;

    [Header("FX (When This Becomes NEXT To Hit)")]
    public PooledObjectData onBecomeActiveVFX;
    public MMF_Player onBecomeActiveFeel;

    [Header("FX (On Correct Hit)")]
    [Tooltip("Spawned when THIS bonkable is hit in the correct order.")]
    public PooledObjectData onCorrectVFX;

    [Tooltip("Played when THIS bonkable is hit in the correct order.")]
    public SFXInfo onCorrectSFX;

    [Header("Rules")]
    [Tooltip("If true, only bonks coming from the Ball are accepted.")]
    public bool ballOnly;

    // runtime
    public bool alreadyHit { get; private set; }

    private bool _isActiveVisual;

    public PooledObjectData pooledObjectRef;

    private void OnEnable()
    {
        // Runs on every enable, so a pooled or re-activated object starts unhit and
        // inactive-coloured.
        alreadyHit = false;
        _isActiveVisual = false;

        // Reset visuals
        if (orderText != null)
        {
            // Shown number is 1-based: index 0 displays "1".
            orderText.text = (index + 1).ToString();
            orderText.enabled = true;
            orderText.color = inactiveColor;
        }
        ApplySpriteTint(inactiveColor);
    }

    /// <summary>
    /// Call this when the controller wants to re-provision this bonkable for a new cycle.
    /// </summary>
    public void SetIndex(int i)
    {
        index = i;

        alreadyHit = false;
        // Clearing this lets the next SetActiveVisual(true) replay the become-active feedback.
        _isActiveVisual = false;

        if (orderText != null)
        {
            orderText.text = (index + 1).ToString();
            orderText.enabled = true;
            orderText.color = inactiveColor;
        }

        ApplySpriteTint(inactiveColor);

        // If we previously disabled on hit, re-enable for next use.
        if (markHitByDisabling && !gameObject.activeSelf)
            gameObject.SetActive(true);
    }

    /// <summary>
    /// Controller calls this to show which bonkable is next.
    /// </summary>
    public void SetActiveVisual(bool isActive)
    {
        // A confirmed target keeps its look; later active/inactive calls are ignored.
        if (alreadyHit) return;

        Color c = isActive ? activeColor : inactiveColor;

        // Text hidden by ConfirmHit is not recoloured.
        if (orderText != null && orderText.enabled)
            orderText.color = c;

        ApplySpriteTint(c);

        // Fire "became active" feedback exactly once when transitioning to active.
        if (isActive && !_isActiveVisual)
        {
            onBecomeActiveVFX?.Spawn(transform.position, Quaternion.identity);
            if (onBecomeActiveFeel != null)
                onBecomeActiveFeel.PlayFeedbacks();
        }

        // Stored after the check, so repeated true calls play the feedback only once.
        _isActiveVisual = isActive;
    }

    private void ApplySpriteTint(Color c)
    {
        if (spritesToTint == null) return;
        for (int i = 0; i < spritesToTint.Length; i++)
        {
            var sr = spritesToTint[i];
            if (sr != null) sr.color = c;
        }
    }

    public void Bonk(BonkParams bp)
    {
        if (ballOnly)
        {
            // With ballOnly, a null or non-ball bonk is dropped before any feedback plays.
            if (bp == null || !bp.treatAsBall || bp.ball == null)
                return;
        }

        // A collisionPos equal to default counts as absent, so a hit exactly at the origin uses
        // this transform's position.
        Vector3 spawnPos = (bp != null && bp.collisionPos != default)
            ? (Vector3)bp.collisionPos
            : transform.position;

        // 1) Always do attempt feedback/VFX/SFX first
        bonkVFX?.Spawn(spawnPos, Quaternion.identity);

        if (bonkFeel != null)
            bonkFeel.PlayFeedbacks();

        if (bonkSFX != null)
        {
            if (bp != null && bp.collisionPos != default)
                bonkSFX.Play(bp.collisionPos);
            else
                bonkSFX.Play(default);
        }

        // 2) If already hit, that's it. Controller will treat this as your collapse.
        if (alreadyHit)
            return;

        // 3) Let the controller validate TRUE vs FALSE hit.
        OrderedBonkableHitEvent?.Invoke(index);

        // Controller will call ConfirmHit() only for the correct one.
    }

    /// <summary>
    /// Controller calls this ONLY for the correct hit to do the “confirm” feedback and optional disabling.
    /// </summary>
    public void ConfirmHit()
    {
        // Repeat calls do nothing until SetIndex or OnEnable clears alreadyHit.
        if (alreadyHit) return;
        alreadyHit = true;

        onCorrectVFX?.Spawn(transform.position, Quaternion.identity);
        if (onCorrectSFX != null) onCorrectSFX.Play(transform.position);
        // Only the number is hidden; the GameObject stays active.
        if (markHitByDisabling && orderText != null) orderText.enabled = false;

    }

    public void Remove()
    {
        // Pooled instances go back to the pool; others are destroyed.
        if (pooledObjectRef != null)
            Singleton.Instance.objectPoolManager.ReturnToPool(
                pooledObjectRef,
                this.gameObject);
        else
            Destroy(gameObject);
    }


    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
