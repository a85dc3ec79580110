/*
 * Passes the sprite's world-space bounds center and half-size to its material through a
 * MaterialPropertyBlock, in edit mode as well as play mode. The values are refreshed only when
 * world position, rotation or lossy scale change.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
[ExecuteAlways]
public class Sprite2DBoundsToMaterial : MonoBehaviour
{
    private static readonly int BoundsCenterWS   = Shader.PropertyToID("_BoundsCenterWS");
    private static readonly int BoundsHalfSizeWS = Shader.PropertyToID("_BoundsHalfSizeWS");

    private SpriteRenderer sr;
    private MaterialPropertyBlock mpb;
    private Vector3 lastPos, lastScale;
    private Quaternion lastRot;

    void OnEnable()
    {
        sr = GetComponent<SpriteRenderer>();
        mpb = new MaterialPropertyBlock();
        UpdateNow(true);
    }

    void LateUpdate()
    {
        if (transform.position != lastPos || transform.rotation != lastRot || transform.lossyScale != lastScale)
            UpdateNow(false);
    }

    void UpdateNow(bool force)
    {
        lastPos = transform.position; lastRot = transform.rotation; lastScale = transform.lossyScale;

        // The renderer's bounds already take draw size and draw mode into account, so tiled or
        // sliced sprites report their drawn extent.
        Bounds b = sr.bounds; // already constrained by size & drawMode
        Vector2 center = (Vector2)b.center;
        Vector2 half   = (Vector2)b.extents;

        sr.GetPropertyBlock(mpb);
        mpb.SetVector(BoundsCenterWS,   new Vector4(center.x, center.y, 0, 0));
        // Each half-size is kept strictly positive, so a zero-width sprite sends 0.00001 instead
        // of 0.
        mpb.SetVector(BoundsHalfSizeWS, new Vector4(Mathf.Max(half.x, 1e-5f), Mathf.Max(half.y, 1e-5f), 0, 0));
        sr.SetPropertyBlock(mpb);
    }
}
