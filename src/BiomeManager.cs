using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// ExecuteAlways makes OnEnable and OnDisable run in the editor too, which is why play-mode checks
/// and DestroyImmediate appear throughout.
/// </summary>
[ExecuteAlways]
public class BiomeManager : MonoBehaviour
{
    //--------------------------------------------------------------------------
    // References
    //--------------------------------------------------------------------------
    public TimeOfDayManager timeOfDayManager;
    public Transform spawnParent;            // If null, uses this.transform

    [SerializeField] private bool spawnOnEnableFromCurrentBiome = true;
    [SerializeField] private bool clearChildrenOnEnable = false;    // If true, will destroy all child objects (use only if you really want prefabs cleared at enable)
    [SerializeField] private bool destroyImmediate = true;          // Use Object.DestroyImmediate (recommended in editor)
    [SerializeField] private bool destroyOnDisable = true;          // If true, will clear spawned instances when disabled.
    [Tooltip("If true, will keep the spawnParent (if it is a child of this transform) when clearing children.")]
    [SerializeField] private bool excludeSpawnParentFromCleanup = true;

    //--------------------------------------------------------------------------
    // Biome Transition
    //--------------------------------------------------------------------------
    [Header("Biome Transition")]
    [Tooltip("If true, biome changes will crossfade instead of snapping.")]
    public bool useCrossfade = true;

    [Tooltip("Duration of the crossfade between biome backgrounds and lights.")]
    [SerializeField] private float transitionDuration = 1.0f;

    /// <summary>
    /// Example: a new renderer with order 5 draws at -95 during the fade, so the old biome at 5
    /// covers it until the original order is restored.
    /// </summary>
    [Tooltip("Sorting order offset used to push the new biome behind the old one during transition.")]
    [SerializeField] private int sortingOrderOffset = 100;

    //--------------------------------------------------------------------------
    // Public accessors
    //--------------------------------------------------------------------------
    public GameObject CurrentInstance => _currentInstance;
    public Light2D CurrentGlobalLight => _globalLight2D;

    //--------------------------------------------------------------------------
    // Private state
    //--------------------------------------------------------------------------
    public GameObject _currentInstance;
    public Biome _currentBiome;
    private Light2D _globalLight2D;
    private Coroutine _transitionRoutine;
    private bool _isTransitioning;
    private GameObject _fadingOutInstance;

    //--------------------------------------------------------------------------
    // Unity lifecycle
    //--------------------------------------------------------------------------
    void OnEnable()
    {
        // Optionally clear existing children (guarded by the serialized flag).
        if (clearChildrenOnEnable)
        {
            // Only direct children of this transform are cleared, and spawnParent is spared so
            // later spawns still have a parent.
            Transform keep = excludeSpawnParentFromCleanup ? spawnParent : null;
            ClearAllChildren(keep);
        }
        else
        {
            // Try to find an existing child to use as the current instance (useful when editing prefab heirarchy for instance)
            Transform parent = spawnParent != null ? spawnParent : transform;
            // Adopts an already present background so a prefab edited in the scene is not
            // replaced, and gives it a global light.
            _currentInstance = FindExistingChild(parent);
            if (_currentInstance != null)
                SetupGlobalLightForCurrentInstance();
        }
        // Subscribe to events
        RunManager.BiomeChangedEvent += OnBiomeChanged;
        // These events are static, so the matching unsubscribe in OnDisable keeps a disabled or
        // destroyed component from still being called.
        TimeOfDayManager.TimeOfDayChanged += OnTimeOfDayChanged;
        // Spawn immediately if configured there's an active game singleton
        if (spawnOnEnableFromCurrentBiome && Application.isPlaying)
        {
            Singleton singleton = Singleton.Instance;
            if (singleton != null && singleton.runManager != null)
            {
                // Passes false so the first spawn snaps instead of fading.
                OnBiomeChanged(singleton.runManager.currentBiome, false);
            }
        }
    }

    void OnDisable()
    {
        RunManager.BiomeChangedEvent -= OnBiomeChanged;
        TimeOfDayManager.TimeOfDayChanged -= OnTimeOfDayChanged;

        // Clears the flag so time-of-day updates reach the light again.
        if (_transitionRoutine != null)
        {
            StopCoroutine(_transitionRoutine);
            DestroyFadingOutInstance();
            _transitionRoutine = null;
            _isTransitioning = false;
        }
        
        if (destroyOnDisable && Application.isPlaying)
        {
            ClearSpawned();
        }
    }

    //--------------------------------------------------------------------------
    // Biome handling + crossfade
    //--------------------------------------------------------------------------
    private void OnBiomeChanged(Biome biome, bool fade)
    {
        print(biome);
        _currentBiome = biome;
        
        // If not in play mode, or crossfade disabled or not configured, do the old snap behavior.
        if (!Application.isPlaying || !fade || !useCrossfade || transitionDuration <= 0f || _currentInstance == null || _globalLight2D == null || biome == null)
        {
            // A fade needs both an instance and a light to fade from, so anything else takes the
            // snap path after any running fade is stopped.
            if (_transitionRoutine != null)
            {
                StopCoroutine(_transitionRoutine);
                DestroyFadingOutInstance();
                _transitionRoutine = null;
                _isTransitioning = false;
            }

            SpawnForBiome(biome);
            return;
        }

        // Restart routine if one is already running (last change wins)
        if (_transitionRoutine != null)
        {
            // The new fade starts from whatever instance is current at this moment.
            StopCoroutine(_transitionRoutine);
            DestroyFadingOutInstance();
        }
        _transitionRoutine = StartCoroutine(CrossfadeBiomeRoutine(biome));

    }

    private IEnumerator CrossfadeBiomeRoutine(Biome newBiome)
    {
        // While set, time-of-day events are ignored so they do not overwrite the light being
        // lerped.
        _isTransitioning = true;

        GameObject oldInstance = _currentInstance;
        Light2D oldLight = _globalLight2D;

        // If there is no old instance, just snap.
        if (oldInstance == null)
        {
            _isTransitioning = false;
            SpawnForBiome(newBiome);
            _transitionRoutine = null;
            yield break;
        }

        // A biome without a background ends up with no instance and no current biome, because
        // SpawnForBiome(null) clears both.
        GameObject prefab = newBiome != null ? newBiome.biomeBG : null;
        if (prefab == null)
        {
            // Fallback – go through normal path with null biome
            _isTransitioning = false;
            SpawnForBiome(null);
            _transitionRoutine = null;
            yield break;
        }

        // Capture start light values
        Color startLightColor = oldLight != null ? oldLight.color : Color.white;
        // Without an old light the fade starts from white at intensity 1.
        float startLightIntensity = oldLight != null ? oldLight.intensity : 1f;

        // Turn off the old light so only the new one is active
        if (oldLight != null)
            oldLight.enabled = false;
        _fadingOutInstance = oldInstance;

        // 1) Spawn new BG under parent (but keep old one visible)
        Transform parent = spawnParent != null ? spawnParent : transform;
        // Spawned under the same parent as the old instance. Both stay visible until the old one
        // is destroyed.
        GameObject newInstance = Instantiate(prefab, parent);
        newInstance.name = $"{prefab.name} (Spawned for {newBiome})";

        // Prepare new sprite renderers: started fully visible, but drawn behind old biome
        List<(SpriteRenderer sr, int originalOrder)> newRendererInfos = new();
        SpriteRenderer[] newSrs = newInstance.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var sr in newSrs)
        {
            if (sr == null) continue;
            int orig = sr.sortingOrder;
            // New renderers are shifted behind the old ones so the fading old background covers
            // them.
            sr.sortingOrder = orig - sortingOrderOffset;
            newRendererInfos.Add((sr, orig));
        }

        // Grab and configure the new instance's global light
        _currentInstance = newInstance;
        _currentBiome = newBiome;
        SetupGlobalLightForCurrentInstance();
        // Time of day is applied first, so that colour becomes the fade target before the light is
        // reset to the start values below.
        ApplyCurrentTimeOfDayToLight();

        Light2D newLight = _globalLight2D;

        // Targets are read before the light is overwritten with the start values.
        Color targetLightColor = newLight != null ? newLight.color : startLightColor;
        float targetLightIntensity = newLight != null ? newLight.intensity : startLightIntensity;

        // Make the new light start at the old light's values (we'll interpolate from current old values -> new values)
        if (newLight != null)
        {
            newLight.color = startLightColor;
            newLight.intensity = startLightIntensity;
            newLight.enabled = true;
            // keep track of the new light as the "_globalLight2D"
            _globalLight2D = newLight;
        }

        // 2) Capture starting alphas of old renderers
        SpriteRenderer[] oldSrs = oldInstance.GetComponentsInChildren<SpriteRenderer>(true);
        List<(SpriteRenderer sr, Color startColor)> oldRendererData = new();
        foreach (var sr in oldSrs)
        {
            if (sr == null) continue;
            oldRendererData.Add((sr, sr.color));
        }

        // 3) Crossfade over time (old renderers fade out, new light lerps to its color/intensity)
        float duration = Mathf.Max(0.01f, transitionDuration);
        // The duration is floored at 0.01 s so the division below never divides by zero.
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Scaled time. With Time.timeScale at 0, elapsed does not advance and the fade waits.
            elapsed += Time.deltaTime;
            // Example: with a duration of 1 s and 0.25 s elapsed, t is 0.25, and an alpha that
            // started at 1 is now 0.75.
            float t = Mathf.Clamp01(elapsed / duration);

            // Fade old biome out starting from its captured alpha
            for (int i = 0; i < oldRendererData.Count; i++)
            {
                var (sr, startColor) = oldRendererData[i];
                // A renderer destroyed mid-fade compares equal to null in Unity.
                if (sr == null) continue;
                Color c = startColor;
                c.a = Mathf.Lerp(startColor.a, 0f, t);
                sr.color = c;
            }

            // Lerp new light color/intensity (from start -> target)
            if (newLight != null)
            {
                newLight.color = Color.Lerp(startLightColor, targetLightColor, t);
                newLight.intensity = Mathf.Lerp(startLightIntensity, targetLightIntensity, t);
            }

            // Advances one step per frame.
            yield return null;
        }

        // 4) Destroy the old instance
        DestroyFadingOutInstance();

        // 5) Restore new renderer's original sorting orders
        for (int i = 0; i < newRendererInfos.Count; i++)
        {
            var (sr, originalOrder) = newRendererInfos[i];
            if (sr == null) continue;
            // Restored only after the old instance is gone, so the new biome draws at its prefab
            // orders.
            sr.sortingOrder = originalOrder;
        }

        _isTransitioning = false;
        _transitionRoutine = null;
    }

    //--------------------------------------------------------------------------
    // Time-of-day light updates
    //--------------------------------------------------------------------------
    private void OnTimeOfDayChanged(TimeOfDayManager.TimeOfDayParams p)
    {
        // During a fade, the final colour is the one computed when the fade began.
        if (_isTransitioning)
            return;

        ApplyTimeOfDayToLight(p.dayHour);
    }

    //--------------------------------------------------------------------------
    // Helpers
    //--------------------------------------------------------------------------
    private void ApplyCurrentTimeOfDayToLight()
    {
        if (timeOfDayManager == null)
            return;

        // With the gradient off, the light keeps the colour it already has, unlike
        // ApplyTimeOfDayToLight, which sets baseLightColor.
        if (_currentBiome != null && !_currentBiome.useTimeOfDayGradient)
            return;

        ApplyTimeOfDayToLight(timeOfDayManager.timeOfDayHour);
    }

    private void ApplyTimeOfDayToLight(float dayHour)
    {
        if (_globalLight2D == null)
            return;

        // Order of rules: with no biome the light is white, outside the overworld or with no
        // gradient it uses baseLightColor, and otherwise it follows the gradient.
        if (_currentBiome == null)
        {
            _globalLight2D.color = Color.white;
            return;
        }

        // Outside the Overworld, use the biome's base light color
        if (Singleton.Instance != null && !Singleton.Instance.overworldManager.IsInOverworld())
        {
            _globalLight2D.color = _currentBiome.baseLightColor; // revert to base color
            return;
        }
        
        if (_currentBiome.timeOfDayGradient == null || !_currentBiome.useTimeOfDayGradient)
        {
            _globalLight2D.color = _currentBiome.baseLightColor; // revert to base color
            return;
        }

        // Repeat wraps the hour into 0–24. For example, 26 becomes 2, which gives 0.083, and -1
        // becomes 23.
        float normalizedTime = Mathf.Repeat(dayHour, 24f) / 24f;
        _globalLight2D.color = _currentBiome.timeOfDayGradient.Evaluate(normalizedTime);
    }

    private void ClearSpawned()
    {
        if (_currentInstance == null)
            return;
        
        DestroyInstance(_currentInstance);

        // References are dropped so later checks treat this as having no instance.
        _currentInstance = null;
        _globalLight2D = null;
    }

    private void DestroyFadingOutInstance()
    {
        if (_fadingOutInstance == null)
            return;

        DestroyInstance(_fadingOutInstance);
        _fadingOutInstance = null;
    }

    private void DestroyInstance(GameObject go)
    {
        // Destroy cannot be used outside play mode, so the editor always uses DestroyImmediate.
        if (destroyImmediate || !Application.isPlaying)
            Object.DestroyImmediate(go);
        else
            Object.Destroy(go);
    }

    private void ClearAllChildren(Transform keepThis = null)
    {
        // Children are collected first because DestroyImmediate removes them from the transform at
        // once, which would shift indexes mid-loop.
        List<Transform> children = new();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform ch = transform.GetChild(i);
            if (keepThis != null && ch == keepThis)
                continue;

            children.Add(ch);
        }

        for (int i = 0; i < children.Count; i++)
        {
            Transform ch = children[i];
            DestroyInstance(ch.gameObject);
        }
    }

    private GameObject FindExistingChild(Transform parent)
    {
        if (parent == null) return null;

        GameObject found = null;

        for (int i = 0; i < parent.childCount; i++)
        {
            GameObject go = parent.GetChild(i).gameObject;
            if (go.activeInHierarchy)
            {
                found = go;
                break;
            }
        }

        // Falls back to the first child even if it is inactive.
        if (found == null && parent.childCount > 0)
            return parent.GetChild(0).gameObject;

        return found;
    }

    private void SpawnForBiome(Biome biome)
    {
        // A null biome leaves no instance, no light and no current biome.
        if (biome == null)
        {
            ClearSpawned();
            _currentBiome = null;
            _globalLight2D = null;
            return;
        }

        ClearSpawned();

        GameObject prefab = biome.biomeBG;
        if (prefab != null)
        {
            Transform parent = spawnParent != null ? spawnParent : transform;
            _currentInstance = Instantiate(prefab, parent);
            _currentInstance.name = $"{prefab.name} (Spawned for {biome})";
            SetupGlobalLightForCurrentInstance();
            ApplyCurrentTimeOfDayToLight();
        }
        else
        {
            // No prefab: ensure no lingering state
            _currentInstance = null;
            _globalLight2D = null;
        }
    }

    private void SetupGlobalLightForCurrentInstance()
    {
        // Reset first so a light from a previous instance is never kept.
        _globalLight2D = null;

        if (_currentInstance == null)
            return;

        var lights = _currentInstance.GetComponentsInChildren<Light2D>(true);
        foreach (var l in lights)
        {
            // Takes the first Global light in hierarchy order, inactive objects included.
            if (l != null && l.lightType == Light2D.LightType.Global)
            {
                _globalLight2D = l;
                return;
            }
        }

        // No global light found in the spawned instance — create one as a child of the instance.
        GameObject lightGO = new GameObject("Biome Global Light 2D");
        // As a child of the instance, the created light is destroyed along with it.
        lightGO.transform.SetParent(_currentInstance.transform, false);
        Light2D newLight = lightGO.AddComponent<Light2D>();
        newLight.lightType = Light2D.LightType.Global;
        newLight.intensity = 1f;
        newLight.color = Color.white;
        _globalLight2D = newLight;
    }
}
