/*
 * Recolors a group of particle systems toward targetColor. Apply gathers systems from this object,
 * its descendants and its direct siblings according to the scope flags. For each system it
 * rewrites the start color, the last key of color over lifetime, and both custom data color
 * streams, each step behind its own flag. setHueOnly switches every step from replacing the color
 * while keeping alpha to moving only the hue while keeping saturation, value and alpha. Because
 * the class also runs in edit mode, applyOnEnable can recolor systems in the editor; otherwise
 * something must call Apply.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class SetParticleSystemColor : MonoBehaviour
{
    [Header("Color")]
    public Color targetColor = Color.white;

    [Header("What to Update")]
    public bool updateStartColor = true;

    public bool updateColorOverLifetimeLastKey = true;

    [Tooltip("Updates both Custom1 and Custom2 color streams.")]
    public bool updateAllCustomDataColors = true;

    [Tooltip("When ON, only the hue of 'targetColor' is applied; keeps original saturation/value and alpha.")]
    public bool setHueOnly = false;

    [Tooltip("If ON, forces Custom1/Custom2 to Color mode before setting their color.")]
    public bool forceCustomDataToColorMode = false;

    [Header("Scope")]
    [Tooltip("Affect the ParticleSystems on this GameObject.")]
    public bool includeSelf = true;

    [Tooltip("Affect ParticleSystems in all children (descendants) of this GameObject.")]
    public bool includeChildren = true;

    [Tooltip("Affect ParticleSystems that are direct siblings (share the same parent).")]
    public bool includeDirectSiblings = true;

    [Tooltip("Include components on inactive GameObjects when searching children.")]
    public bool includeInactive = true;

    [Header("When to run")]
    [Tooltip("Apply automatically when this component is enabled / script reloads.")]
    public bool applyOnEnable = false;

    /// <summary>
    /// Played by Play; it is not tied to the scope that Apply recolors.
    /// </summary>
    public ParticleSystem particleSystemToPlay;
    private void OnEnable()
    {
        if (applyOnEnable) Apply();
    }

    /// <summary>
    /// The step order per system matters: the custom data step samples main.startColor after
    /// TrySetStartColor may have changed it. With both flags on, the custom streams therefore take
    /// their alpha, or their saturation and value, from the new start color.
    /// </summary>
    public void Apply()
    {
        var targets = CollectTargets();
        foreach (var ps in targets)
        {
            if (ps == null) continue;

            if (updateStartColor)
                TrySetStartColor(ps);

            if (updateColorOverLifetimeLastKey)
                TrySetColorOverLifetimeLastKey(ps);

            if (updateAllCustomDataColors)
                TrySetAllCustomDataColors(ps);
        }
    }

    
    /// <summary>
    /// Plays only particleSystemToPlay and does nothing when it is unset; it does not call Apply,
    /// so call Apply first if both are wanted.
    /// </summary>
    public void Play()
    {
        if (particleSystemToPlay != null) particleSystemToPlay.Play();
    }

    // ---------------------- internal helpers ----------------------

    private List<ParticleSystem> CollectTargets()
    {
        // Self, descendant and sibling systems come from separate objects, so no system is added
        // twice.
        var list = new List<ParticleSystem>();

        // GetComponents on this object also finds components that are not active; includeInactive
        // governs only the descendant search.
        if (includeSelf)
            list.AddRange(GetComponents<ParticleSystem>());

        if (includeChildren)
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(includeInactive))
            {
                // Systems on this object are governed by includeSelf, so they are always skipped
                // here; this also avoids adding them twice.
                if (ps.gameObject != gameObject)
                    list.Add(ps);
            }
        }

        // Only the siblings' own systems are taken, not those on their children. A root object has
        // no parent, so this step is skipped for it.
        if (includeDirectSiblings && transform.parent != null)
        {
            var parent = transform.parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform sib = parent.GetChild(i);
                if (sib == transform) continue; 
                var sibPs = sib.GetComponents<ParticleSystem>();
                if (sibPs != null && sibPs.Length > 0)
                    list.AddRange(sibPs);
            }
        }

        return list;
    }

    private void TrySetStartColor(ParticleSystem ps)
    {
        // Particle module structs are handles into ps, so assigning main.startColor writes
        // straight to the system with no copy back.
        var main = ps.main;
        var mmg = main.startColor;

        switch (mmg.mode)
        {
            // Example: target (1,0,0,1) over start color (0,0,1,0.5) gives (1,0,0,0.5). With
            // setHueOnly, blue's saturation 1 and value 1 take red's hue, which also gives
            // (1,0,0,0.5).
            case ParticleSystemGradientMode.Color:
            {
                Color c = mmg.color;
                main.startColor = setHueOnly
                    ? new ParticleSystem.MinMaxGradient(WithHue(targetColor, c))
                    : new ParticleSystem.MinMaxGradient(WithAlpha(targetColor, c.a));
                break;
            }
            case ParticleSystemGradientMode.TwoColors:
            {
                Color cmin = mmg.colorMin;
                Color cmax = mmg.colorMax;

                if (setHueOnly)
                {
                    cmin = WithHue(targetColor, cmin);
                    cmax = WithHue(targetColor, cmax);
                    main.startColor = new ParticleSystem.MinMaxGradient(cmin, cmax);
                }
                else
                {
                    var setMin = WithAlpha(targetColor, cmin.a);
                    var setMax = WithAlpha(targetColor, cmax.a);
                    main.startColor = new ParticleSystem.MinMaxGradient(setMin, setMax);
                }
                break;
            }
            case ParticleSystemGradientMode.Gradient:
            {
                // Works on a copy, so the Gradient read from mmg is not edited in place; only the
                // assignment changes the system.
                Gradient g = CloneGradient(mmg.gradient);
                if (setHueOnly)
                {
                    HueShiftGradientInPlace(g, targetColor);
                    main.startColor = new ParticleSystem.MinMaxGradient(g);
                }
                else
                {
                    // Without hue-only, the gradient collapses to one flat color: targetColor with
                    // the gradient's last alpha key. A fade from alpha 1 to 0.5 becomes a constant
                    // color with alpha 0.5.
                    var replaced = WithAlpha(targetColor, GetLastAlpha(g));
                    main.startColor = new ParticleSystem.MinMaxGradient(replaced);
                }
                break;
            }
            case ParticleSystemGradientMode.TwoGradients:
            {
                Gradient gmin = CloneGradient(mmg.gradientMin);
                Gradient gmax = CloneGradient(mmg.gradientMax);
                if (setHueOnly)
                {
                    HueShiftGradientInPlace(gmin, targetColor);
                    HueShiftGradientInPlace(gmax, targetColor);
                    main.startColor = new ParticleSystem.MinMaxGradient(gmin, gmax);
                }
                else
                {
                    // Each gradient collapses to a single color, so the setting becomes a
                    // TwoColors range between them.
                    var replaced0 = WithAlpha(targetColor, GetLastAlpha(gmin));
                    var replaced1 = WithAlpha(targetColor, GetLastAlpha(gmax));
                    main.startColor = new ParticleSystem.MinMaxGradient(replaced0, replaced1);
                }
                break;
            }
            // RandomColor and any other mode are overwritten as a whole. With setHueOnly, WithHue
            // on white keeps saturation 0, so the result is plain white with alpha 1 whatever the
            // target hue.
            case ParticleSystemGradientMode.RandomColor:
            default:
            {
                // Fallback: set whole thing to a color
                main.startColor = setHueOnly
                    ? new ParticleSystem.MinMaxGradient(WithHue(targetColor, Color.white))
                    : new ParticleSystem.MinMaxGradient(targetColor);
                break;
            }
        }
    }

    private void TrySetColorOverLifetimeLastKey(ParticleSystem ps)
    {
        var col = ps.colorOverLifetime;
        // A disabled module is left alone, and only the Gradient and TwoGradients modes are edited
        // below; Color and TwoColors lifetime settings stay as they are.
        if (!col.enabled)
            return;

        var mmg = col.color;
        switch (mmg.mode)
        {
            case ParticleSystemGradientMode.Gradient:
            {
                var g = CloneGradient(mmg.gradient);
                // Only the final key changes, so particles keep their earlier colors and move
                // toward the target near the end of their life.
                SetLastKeyColor(ref g, targetColor, setHueOnly);
                col.color = new ParticleSystem.MinMaxGradient(g);
                break;
            }
            case ParticleSystemGradientMode.TwoGradients:
            {
                var gmin = CloneGradient(mmg.gradientMin);
                var gmax = CloneGradient(mmg.gradientMax);
                SetLastKeyColor(ref gmin, targetColor, setHueOnly);
                SetLastKeyColor(ref gmax, targetColor, setHueOnly);
                col.color = new ParticleSystem.MinMaxGradient(gmin, gmax);
                break;
            }
        }
    }

    private void TrySetAllCustomDataColors(ParticleSystem ps)
    {
        var custom = ps.customData;

        // Without this option, each stream keeps its current mode and only its color value is
        // written.
        if (forceCustomDataToColorMode)
        {
            custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            custom.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
        }

        var main = ps.main;
        // Both streams get the same single color, which comes from one representative start color.
        Color rep = SampleStartColorRepresentative(main.startColor);

        Color applied = setHueOnly ? WithHue(targetColor, rep) : WithAlpha(targetColor, rep.a);

        custom.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(applied));
        custom.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(applied));
    }

    // ---------------------- math / utility ----------------------

    private static Color SampleStartColorRepresentative(ParticleSystem.MinMaxGradient mmg)
    {
        // Reduces a start color setting to one color: the color itself, the max of two colors, or
        // the end (time 1) of the gradient or of the max gradient. Random colors and a missing max
        // gradient give white.
        switch (mmg.mode)
        {
            case ParticleSystemGradientMode.Color:
                return mmg.color;
            case ParticleSystemGradientMode.TwoColors:
                return mmg.colorMax; // representative
            case ParticleSystemGradientMode.Gradient:
                return mmg.Evaluate(1f);
            case ParticleSystemGradientMode.TwoGradients:
                return mmg.gradientMax != null ? mmg.gradientMax.Evaluate(1f) : Color.white;
            default:
                return Color.white;
        }
    }

    /// <summary>
    /// Takes the hue from hueSource and the saturation, value and alpha from original. Example:
    /// original (0.5,0.5,1) has h 2/3, s 0.5, v 1; with a red source (h 0) it becomes (1,0.5,0.5).
    /// A gray original has s 0 and stays gray.
    /// </summary>
    private static Color WithHue(Color hueSource, Color original)
    {
        Color.RGBToHSV(hueSource, out float h, out float _s, out float _v);
        Color.RGBToHSV(original, out float _h2, out float s, out float v);

        Color result = Color.HSVToRGB(h, s, v);
        result.a = original.a;
        return result;
    }

    /// <summary>
    /// Color is a struct, so this edits and returns a copy and leaves the caller's value unchanged.
    /// </summary>
    private static Color WithAlpha(Color c, float a)
    {
        c.a = a;
        return c;
    }

    /// <summary>
    /// Copies the color keys, alpha keys and blend mode into a new Gradient. A null input gives a
    /// fresh Gradient, so callers never receive null.
    /// </summary>
    private static Gradient CloneGradient(Gradient g)
    {
        if (g == null)
            return new Gradient();

        var ng = new Gradient();
        ng.SetKeys(g.colorKeys, g.alphaKeys);
        ng.mode = g.mode;
        return ng;
    }

    /// <summary>
    /// Returns the alpha of the final entry in alphaKeys; no gradient or no keys counts as fully
    /// opaque (1).
    /// </summary>
    private static float GetLastAlpha(Gradient g)
    {
        if (g == null || g.alphaKeys == null || g.alphaKeys.Length == 0)
            return 1f;
        return g.alphaKeys[g.alphaKeys.Length - 1].alpha;
    }

    private static void HueShiftGradientInPlace(Gradient g, Color targetHue)
    {
        if (g == null) return;
        // colorKeys hands back an array, so edits reach the gradient only through SetKeys; the
        // alpha keys pass through unchanged.
        var ck = g.colorKeys;
        for (int i = 0; i < ck.Length; i++)
        {
            ck[i].color = WithHue(targetHue, ck[i].color);
        }
        g.SetKeys(ck, g.alphaKeys);
    }

    /// <summary>
    /// ref lets a null gradient be replaced with a new one that the caller keeps.
    /// </summary>
    private static void SetLastKeyColor(ref Gradient g, Color target, bool hueOnly)
    {
        if (g == null)
            g = new Gradient();

        var ck = g.colorKeys;
        if (ck == null || ck.Length == 0)
        {
            // Make a minimal gradient if none exists
            var keys = new GradientColorKey[2];
            keys[0] = new GradientColorKey(Color.white, 0f);
            keys[1] = new GradientColorKey(Color.white, 1f);
            ck = keys;
        }

        int last = ck.Length - 1;
        Color keep = ck[last].color;

        // Example: keys yellow at 0 and blue at 1 with a red target give yellow at 0 and red at 1
        // in both modes. Blue has saturation 1 and value 1, so hue-only also yields pure red.
        Color applied = hueOnly
            ? WithHue(target, keep)
            : WithAlpha(target, keep.a);

        ck[last].color = applied;
        g.SetKeys(ck, g.alphaKeys);
    }
}
