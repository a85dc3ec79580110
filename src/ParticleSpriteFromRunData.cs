using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Attach this to a Particle System. On enable (or manual Apply), it swaps the
/// Texture Sheet Animation sprites to the set that matches the current RunData.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class ParticleSpriteFromRunData : MonoBehaviour
{
    [Header("Mappings")]
    [Tooltip("Fill with one or more mappings from RunData to TSA sprites.")]
    public List<RunSpriteSet> mappings = new List<RunSpriteSet>();

    [Header("Fallback")]
    [Tooltip("If no mapping matches, these sprites will be used. Leave empty to do nothing.")]
    public List<Sprite> defaultSprites = new List<Sprite>();

    [Header("Apply Moments")]
    [Tooltip("Apply on OnEnable (recommended).")]
    public bool applyOnEnable = true;

    private ParticleSystem _ps;

    [System.Serializable]
    public class RunSpriteSet
    {
        [Tooltip("Preferred: drag the exact RunData asset used for this run.")]
        public RunData runData;

        [Tooltip("Sprites to feed into the particle's Texture Sheet Animation (Sprite mode). Order matters.")]
        public List<Sprite> sprites = new List<Sprite>();
    }

    private void Awake()
    {
        // Cached in Awake, which runs before OnEnable, so Apply on enable always has it.
        _ps = GetComponent<ParticleSystem>();
    }

    private void OnEnable()
    {
        if (applyOnEnable)
            Apply();
    }

    /// <summary>
    /// Call manually after RunData changes if you want to refresh mid-scene.
    /// </summary>
    public void Apply()
    {
        if (Singleton.Instance == null || Singleton.Instance.runManager == null)
        {
            // Soft fallback: use defaults if present.
            TryApplySprites(defaultSprites);
            return;
        }

        RunData current = Singleton.Instance.runManager.currentRunData;

        // 1) Find matching set by exact RunData reference.
        RunSpriteSet match = null;

        if (current != null)
        {
            // Sets with no sprites are skipped, so an empty mapping falls through to the defaults
            // instead of clearing the sprites.
            match = mappings.Find(m =>
                m != null &&
                m.runData != null &&
                m.runData == current &&
                m.sprites != null &&
                m.sprites.Count > 0
            );
        }

        // 2) Apply match or defaults.
        if (match != null)
        {
            TryApplySprites(match.sprites);
        }
        else
        {
            TryApplySprites(defaultSprites);
        }
    }

    private void TryApplySprites(List<Sprite> sprites)
    {
        // An empty list returns early and leaves the existing sprites, so "do nothing" keeps
        // whatever the particle had.
        if (_ps == null || sprites == null || sprites.Count == 0)
            return;

        // Get TSA module
        var tsa = _ps.textureSheetAnimation;
        // Forces the module into Sprite mode; grid mode would ignore these sprites.
        tsa.enabled = true;
        tsa.mode = ParticleSystemAnimationMode.Sprites;

        // Clear existing sprite list
        int count = tsa.spriteCount;
        // Removing backwards keeps the indices still to be removed valid.
        for (int i = count - 1; i >= 0; i--)
        {
            tsa.RemoveSprite(i);
        }

        // Add current list in order
        for (int i = 0; i < sprites.Count; i++)
        {
            var sprite = sprites[i];
            // Null entries are skipped, so the frame order shifts to close the gaps.
            if (sprite != null)
                tsa.AddSprite(sprite);
        }
    }

}
