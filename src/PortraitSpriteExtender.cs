using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(SpriteRenderer))]
public class PortraitSpriteExtender : MonoBehaviour
{
    [Tooltip("Extra height to add to the sprite (world units). Positive values extend downward.")]
    public float extraHeight = 1f;

    [Tooltip("If true, will not shrink the sprite if extraHeight is negative or zero.")]
    public bool onlyExtend = true;

    [Tooltip("Apply automatically in Play Mode on Start().")]
    public bool applyOnStart = true;

    [Tooltip("Apply automatically in Edit Mode when values change.")]
    public bool applyInEditMode = true;

    private SpriteRenderer _sr;

    // Extension currently baked into the transform scale (world units).
    [SerializeField, HideInInspector]
    private float _appliedExtra = 0f;

    void OnEnable()
    {
        _sr = GetComponent<SpriteRenderer>();

        if (!Application.isPlaying && applyInEditMode)
        {
            ApplyExtension();
        }
    }

    void Start()
    {
        if (Application.isPlaying && applyOnStart)
        {
            ApplyExtension();
        }
    }

#if UNITY_EDITOR
    void OnValidate()
    {
        if (!Application.isPlaying && applyInEditMode)
        {
            ApplyExtension();
        }
    }
#endif

    [ContextMenu("Apply Extension Now")]
    public void ApplyExtension()
    {
        if (_sr == null)
        {
            _sr = GetComponent<SpriteRenderer>();
        }

        if (_sr.sprite == null)
        {
            return;
        }

        // Current world-space bounds
        Bounds b = _sr.bounds;

        // Anchor: TOP of sprite in world space
        float topY = b.max.y;

        // Height in world units without the extension already applied
        float oldHeight = b.size.y - _appliedExtra;
        if (oldHeight <= 0f)
        {
            return;
        }

        // Respect onlyExtend setting
        if (onlyExtend && extraHeight <= 0f)
        {
            return;
        }

        // Target new height
        float newHeight = oldHeight + extraHeight;
        if (onlyExtend && newHeight <= oldHeight)
        {
            // Safety – should already be caught above, but just to be clear
            return;
        }

        if (newHeight <= 0f)
        {
            return;
        }

        // Scale factor for Y
        float scaleFactor = newHeight / b.size.y;

        // Apply scale, preserving X and Z
        Vector3 ls = transform.localScale;
        ls.y *= scaleFactor;
        transform.localScale = ls;
        _appliedExtra = extraHeight;

        // After scaling, re-evaluate bounds, then move so that the top stays fixed
        b = _sr.bounds;
        float newTopY = b.max.y;
        float offset = newTopY - topY;

        // We want the new bounds to have the same top, so shift down by the difference
        transform.position -= new Vector3(0f, offset, 0f);
    }
}
