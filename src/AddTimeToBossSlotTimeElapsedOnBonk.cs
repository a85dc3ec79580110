using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Give this to a stone:
/// - On bonk, we find the "time elapsed" trigger on the item in the chosen boss slot
///   and add some time.
/// - On each bonk, we also spawn a tracer from the bonk collision position to the item.
/// - On each bonk, the stone's renderer and light both shift hue.
/// </summary>
public class AddTimeToBossSlotTimeElapsedOnBonk : MonoBehaviour, IBonkable
{
    [Tooltip("If true, only bonks coming from the Ball will trigger this effect.")]
    public bool ballOnly = true;

    [Header("Time Add")]
    [Tooltip("Seconds to add to the item's TimeElapsedTrigger on each bonk.")]
    public float secondsToAddPerBonk = 0.5f;

    [Tooltip("Which boss slot index to target in ItemManager.bossSlots.")]
    public int bossSlotIndex = 0;

    [Header("Hue Settings")]
    [Tooltip("Hue to add on each bonk for BOTH sprite _Hue and Light2D color. Wraps 0..1.")]
    public float hueAddPerBonk = 0.05f; // 5% per bonk

    public Color tracerColor = Color.white;

    [Header("Hue Shift Targets")]
    [Tooltip("SpriteRenderer whose material uses a float _Hue property in [0,1].")]
    public SpriteRenderer targetRenderer;

    [Tooltip("Light2D whose color hue will be shifted on each bonk.")]
    public Light2D targetLight2D;
    public PooledObjectData stoneToItemTracer;

    /// <summary>
    /// A property block gives this renderer its own hue without creating a material instance. The
    /// shared material is never written.
    /// </summary>
    private MaterialPropertyBlock _mpb;
    private bool _hasHueProp;
    private float _srHue; // cache starting material hue when found
    private static readonly int _HueId = Shader.PropertyToID("_Hue");

    private void Awake()
    {
        // Prepare renderer hue (if any)
        if (targetRenderer != null)
        {
            var mat = targetRenderer.sharedMaterial;
            _hasHueProp = (mat != null) && mat.HasProperty(_HueId);
            if (_hasHueProp)
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                // start from current block/material value if any
                targetRenderer.GetPropertyBlock(_mpb);
                float start = 0f;
                if (mat != null && mat.HasProperty(_HueId))
                    start = mat.GetFloat(_HueId);
                _srHue = Wrap01(start);
                _mpb.SetFloat(_HueId, _srHue);
                targetRenderer.SetPropertyBlock(_mpb);
            }
        }
    }

    public void Bonk(BonkParams bp)
    {
        // Gate: only react to Ball-origin bonks when enabled
        if (ballOnly && (bp.ball == null) && !bp.treatAsBall)
        {
            return;
        }
        
        var iman = Singleton.Instance?.itemManager;
        if (iman == null || iman.bossSlots == null || iman.bossSlots.Count == 0) return;
        // Any missing manager, slot or item, or an out-of-range index, returns here. In those
        // cases no time, tracer or hue shift happens.
        if (bossSlotIndex < 0 || bossSlotIndex >= iman.bossSlots.Count) return;

        var slot = iman.bossSlots[bossSlotIndex];
        if (slot == null) return;
        var item = slot.currentItem;
        if (item == null) return;

        // 1) Add time to TimeElapsedTrigger on that item
        var timeTrigger = item.triggers != null
            ? item.triggers.OfType<TimeElapsedTrigger>().FirstOrDefault()
            : null;

        // A zero or negative amount adds no time, but the tracer and the hue shift below still
        // run.
        if (timeTrigger != null && secondsToAddPerBonk > 0f)
        {
            timeTrigger.AddTime(secondsToAddPerBonk);
        }
        // 2) tracer
        if (stoneToItemTracer != null)
        {
            GameObject newObj = stoneToItemTracer.Spawn(bp.collisionPos, default(Quaternion));
            if (newObj != null)
            {
                var tracer = newObj.GetComponent<Tracer>();
                if (tracer != null)
                {
                    tracer.StartTracer(bp.collisionPos, item.transform.position, 0.4f, 1f, null, tracerColor);
                }
            }
        }
        
        // 3) Shift hues
        // Renderer
        if (targetRenderer != null && _hasHueProp)
        {
            // The hue wraps around. For example, 0.98 + 0.05 gives 0.03.
            _srHue = Wrap01(_srHue + hueAddPerBonk);
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            targetRenderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(_HueId, _srHue);
            targetRenderer.SetPropertyBlock(_mpb);
        }

        // Light2D
        if (targetLight2D != null)
        {
            Color c = targetLight2D.color;
            Color.RGBToHSV(c, out float hh, out float ss, out float vv);
            // The hue is shifted in HSV, and saturation, value and the original alpha are kept.
            hh = Wrap01(hh + hueAddPerBonk);
            Color newC = Color.HSVToRGB(hh, ss, vv);
            newC.a = c.a;
            targetLight2D.color = newC;
        }
    }

    public void Remove()
    {
        gameObject.SetActive(false);
    }

    public GameObject GetGameObject() => gameObject;

    /// <summary>
    /// The C# % keeps the sign of x, hence the correction. For example, -0.2 becomes 0.8 and 1.0
    /// becomes 0.
    /// </summary>
    private static float Wrap01(float x)
    {
        x %= 1f;
        if (x < 0f) x += 1f;
        return x;
    }
}
