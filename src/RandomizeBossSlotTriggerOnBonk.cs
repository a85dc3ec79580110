/*
 * When bonked, rerolls the trigger of the item in a chosen boss slot. Only when that reroll
 * happens, it also moves the hue of a sprite's material property and of a 2D light forward by a
 * fixed step. Awake seeds a cached sprite hue from the shared material's _Hue and writes it into
 * the renderer's property block. Each qualifying Bonk adds hueAddPerBonk to that cache and wraps
 * it into [0,1). The light's hue is read back from its current colour each time.
 */
using System.Linq;

using UnityEngine;
using UnityEngine.Rendering.Universal;

public class RandomizeBossSlotTriggerOnBonk : MonoBehaviour, IBonkable
{
    [Tooltip("Which boss slot index to target in ItemManager.bossSlots.")]
    public int bossSlotIndex = 0;

    [Tooltip("If true, only bonks coming from the Ball will trigger this effect.")]
    public bool ballOnly = true;

    [Header("Hue Shift Targets")]
    [Tooltip("SpriteRenderer whose material uses a float _Hue property in [0,1].")]
    public SpriteRenderer targetRenderer;

    [Tooltip("Light2D whose color hue will be shifted on each bonk.")]
    public Light2D targetLight2D;

    [Header("Hue Settings")]
    [Tooltip("Hue to add on each bonk for BOTH sprite _Hue and Light2D color. Wraps 0..1.")]
    public float hueAddPerBonk = 0.05f;

    // --- Sprite material state ---
    private MaterialPropertyBlock _mpb;
    /// <summary>
    /// Set once in Awake; when false, Bonk never touches the sprite.
    /// </summary>
    private bool  _hasHueProp;
    /// <summary>
    /// Kept here rather than re-read from the renderer, so each bonk steps from the last written
    /// value.
    /// </summary>
    private float _srHue;                 // cached [0,1] taken from material (or starts at 0)
    static readonly int _HueId = Shader.PropertyToID("_Hue");

    private void Awake()
    {
        // Seed sprite hue from the current _Hue on instantiate
        if (targetRenderer != null)
        {
            var mat = targetRenderer.sharedMaterial;
            _hasHueProp = mat != null && mat.HasProperty(_HueId);

            if (_hasHueProp)
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();

                // Prefer the per-renderer block (may already contain overrides)
                targetRenderer.GetPropertyBlock(_mpb);

                // Try to read the current starting hue
                float start = 0f;
                if (mat != null && mat.HasProperty(_HueId))
                    start = mat.GetFloat(_HueId);

                _srHue = Wrap01(start);                         // cache our live hue
                _mpb.SetFloat(_HueId, _srHue);
                targetRenderer.SetPropertyBlock(_mpb);
            }
        }
    }

    /// <summary>
    /// Every guard returns before the reroll, so a rejected bonk changes neither hue. ballOnly
    /// accepts either a ball reference or treatAsBall.
    /// </summary>
    public void Bonk(BonkParams bp)
    {
        if (ballOnly && bp.ball == null && !bp.treatAsBall) return;

        var im = Singleton.Instance?.itemManager;
        if (im == null || im.bossSlots == null || im.bossSlots.Count == 0) return;
        if (bossSlotIndex < 0 || bossSlotIndex >= im.bossSlots.Count) return;

        var slot = im.bossSlots[bossSlotIndex];
        if (slot == null) return;

        var item = slot.currentItem;
        if (item == null) return;

        // Items that forbid randomization get no reroll and no colour change.
        if (!item.allowTriggerRandomization) return;

        var triggers = item.triggers;
        if (triggers == null || triggers.Count == 0) return;

        // Do the trigger randomization
        item.RandomizeTrigger();

        // --- SPRITE: add hue to CURRENT hue cache ---
        if (targetRenderer != null && _hasHueProp)
        {
            _srHue = Wrap01(_srHue + hueAddPerBonk); // increment live cached hue
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            targetRenderer.GetPropertyBlock(_mpb);   // get existing (keeps other overrides)
            _mpb.SetFloat(_HueId, _srHue);           // write new hue
            targetRenderer.SetPropertyBlock(_mpb);
        }

        // --- LIGHT: shift hue by adding a constant ---
        if (targetLight2D != null)
        {
            Color c = targetLight2D.color;
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Saturation and value are kept and only hue moves; a grey light (saturation 0) shows
            // no visible change.
            h = Wrap01(h + hueAddPerBonk);
            Color n = Color.HSVToRGB(h, s, v);
            // HSVToRGB returns full alpha, so the light's original alpha is copied back.
            n.a = c.a;
            targetLight2D.color = n;
        }
    }

    /// <summary>
    /// Deactivates rather than destroys, so the cached hue survives if the object is re-enabled.
    /// </summary>
    public void Remove()
    {
        gameObject.SetActive(false);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    /// <summary>
    /// Wraps into [0,1): 1.03 becomes 0.03, and -0.2 becomes 0.8 because % keeps the sign of the
    /// left operand.
    /// </summary>
    static float Wrap01(float x)
    {
        x %= 1f;
        if (x < 0f) x += 1f;
        return x;
    }
}
