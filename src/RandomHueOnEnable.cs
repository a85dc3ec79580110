/*
 * Each time the object is enabled, picks one random hue between hueMin and hueMax and writes it as
 * the _Hue float into every listed renderer's property block. Null entries are skipped, and all
 * the listed renderers share that hue.
 */
using System.Collections.Generic;

using UnityEngine;

public class RandomHueOnEnable : MonoBehaviour
{
    [Tooltip("SpriteRenderers to tint.")]public List<SpriteRenderer> spriteRenderers = new List<SpriteRenderer>();
    public List<Renderer> renderers = new List<Renderer>();
    
    [Tooltip("Minimum hue value (0-1).")]
    [Range(0f, 1f)]
    public float hueMin = 0f;

    [Tooltip("Maximum hue value (0-1).")]
    [Range(0f, 1f)]
    public float hueMax = 1f;

    private MaterialPropertyBlock _propBlock;

    private void OnEnable()
    {
        if (_propBlock == null)
        {
            _propBlock = new MaterialPropertyBlock();
        }

        float hue = Random.Range(hueMin, hueMax);

        foreach (var sr in spriteRenderers)
        {
            if (sr == null)
            {
                continue;
            }

            // One block is reused, and GetPropertyBlock refills it from each renderer first, so
            // that renderer's other overrides are kept.
            sr.GetPropertyBlock(_propBlock);
            _propBlock.SetFloat("_Hue", hue);
            sr.SetPropertyBlock(_propBlock);
        }
        
        foreach (var r in renderers)
        {
            if (r == null)
            {
            continue;
            }

            r.GetPropertyBlock(_propBlock);
            _propBlock.SetFloat("_Hue", hue);
            r.SetPropertyBlock(_propBlock);
        }
    }
}
