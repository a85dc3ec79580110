using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Plays a sprite sheet on a LineRenderer using Sprite Shaders Ultimate's _SpriteSheetRect (x,y,z,w).
/// This version adds precise cropping/offset by adjusting the rect directly:
/// - Frame Scale (0..1): shrink the visible window within each cell
/// - Frame Offset: move the visible window inside the cell (pixels or normalized)
/// Works great for lightning with mirrored overlaps or diagonal "wings."
/// </summary>
[AddComponentMenu("Effects/LineRenderer Sprite Sheet (SSU) - Rect Offset")]
[RequireComponent(typeof(LineRenderer))]
public class LineRendererSpriteSheetSSU_Offset : MonoBehaviour
{
    #region Inspector

    [Header("Frames")]
    [Tooltip("Frames in order. Use sliced Sprites from your atlas.")]
    public List<Sprite> frames = new List<Sprite>();

    public bool randomStartFrame = false;
    
    [Header("Playback")]
    [Min(0.1f)] public float fps = 24f;
    public bool loop = true;
    public bool playOnEnable = true;

    [Header("Material")]
    [Tooltip("Optional: replace the LR's material with this one. Leave empty to use the LR's current material.")]
    public Material overrideMaterial;
    [Tooltip("Clone the material at runtime so you don't modify the shared asset.")]
    public bool useMaterialInstance = true;

    [Header("SSU Property")]
    [Tooltip("Sprite Shaders Ultimate rect property.")]
    public string spriteSheetRectProperty = "_SpriteSheetRect";

    [Header("Rect Encoding & Orientation")]
    [Tooltip("How to encode the rect for your SSU shader.")]
    public RectEncoding rectEncoding = RectEncoding.MinMax;
    public enum RectEncoding { MinMax, MinWH }

    [Tooltip("Invert vertical mapping if your shader treats Y=0 at the top.")]
    public bool invertY = false;

    [Tooltip("Offset inside the frame. For Normalized01, (0,0)=frame min; (1,1)=frame max minus scaled size. For Pixels, measured in sprite pixels.")]
    public Vector2 frameOffset = Vector2.zero;
    [Header("Offset/Scale within frame")]
    public OffsetMode offsetMode;
    [Tooltip("Scale inside the frame (0..1). 1 = full frame; 0.5 = center half.")]
    [Range(0.01f, 1f)] public float frameScaleX = 1f;
    [Range(0.01f, 1f)] public float frameScaleY = 1f;

    public enum OffsetMode { Normalized01, Pixels }

    #endregion

    private LineRenderer _lr;
    private Material _mat;
    private int _propSheetRect;

    private int _frameIndex;
    private float _timer;
    private bool _isPlaying;

    // For change detection
    private Sprite _lastSpritePushed;
    private Vector4 _lastRectPushed;
    private Vector2 _lastOffset;
    private Vector2 _lastScale;
    private bool _lastInvertY;
    private RectEncoding _lastEncoding;
    private OffsetMode _lastOffsetMode;

    private void Awake()
    {
        _lr = GetComponent<LineRenderer>();
        // The ID is taken once here, so later edits to the property name have no effect.
        _propSheetRect = Shader.PropertyToID(spriteSheetRectProperty);

        // Falls back to the renderer's instance material when no shared material is set.
        var baseMat = overrideMaterial != null ? overrideMaterial :
            (_lr.sharedMaterial != null ? _lr.sharedMaterial : _lr.material);

        // If no base material exists, _mat stays null and OnEnable, Update and Play all do
        // nothing.
        _mat = useMaterialInstance && baseMat != null ? new Material(baseMat) : baseMat;
        if (_mat != null) _lr.material = _mat;

        // The random start is picked once in Awake, not on each enable.
        if(frames != null && frames.Count > 0)
            _frameIndex = randomStartFrame ? Random.Range(0, frames.Count) : 0;
        else
        {
            _frameIndex = 0;
        }
        _timer = 0f;
    }

    private void OnEnable()
    {
        if (_mat == null || frames == null || frames.Count == 0)
        {
            _isPlaying = false;
            return;
        }

        PushCurrentRect(force: true);
        _isPlaying = playOnEnable;
    }

    private void Update()
    {
        if (_mat == null || frames == null || frames.Count == 0 || fps <= 0f) return;

        // The rect is pushed below even while paused, so offset and scale edits show live.
        if (_isPlaying)
        {
            _timer += Time.deltaTime;
            float frameTime = 1f / fps;

            // Catches up several frames on a long delta. Only the final index is pushed.
            while (_timer >= frameTime)
            {
                _timer -= frameTime;
                _frameIndex++;

                if (_frameIndex >= frames.Count)
                {
                    if (loop) _frameIndex = 0;
                    else { _frameIndex = frames.Count - 1; _isPlaying = false; break; }
                }
            }
        }

        // Recompute each frame to support runtime tweaks of offset/scale
        PushCurrentRect(force: false);
    }

    private void OnValidate()
    {
        // Clamp early to avoid invalid values at runtime
        if (fps < 0.1f) fps = 0.1f;
    }

    private void OnDestroy()
    {
        if (useMaterialInstance && _mat != null)
        {
            // Only cloned materials are destroyed, so override or shared assets are left intact.
            Destroy(_mat);
            _mat = null;
        }
    }

    private void PushCurrentRect(bool force = false)
    {
        if (_mat == null || !_mat.HasProperty(_propSheetRect)) return;
        // Guards against an index left past the end when frames was replaced or shrunk.
        if (_frameIndex < 0 || _frameIndex >= frames.Count) return;

        var s = frames[_frameIndex];
        if (s == null || s.texture == null) return;

        Vector4 rect = ComputeAdjustedRect(s);

        // Only set if changed or forced (cheap change detection)
        if (!force &&
            s == _lastSpritePushed &&
            rect == _lastRectPushed &&
            _lastOffset == frameOffset &&
            Mathf.Approximately(_lastScale.x, frameScaleX) &&
            Mathf.Approximately(_lastScale.y, frameScaleY) &&
            _lastInvertY == invertY &&
            _lastEncoding == rectEncoding &&
            _lastOffsetMode == offsetMode)
        {
            return;
        }

        _mat.SetVector(_propSheetRect, rect);

        _lastSpritePushed = s;
        _lastRectPushed = rect;
        _lastOffset = frameOffset;
        _lastScale = new Vector2(frameScaleX, frameScaleY);
        _lastInvertY = invertY;
        _lastEncoding = rectEncoding;
        _lastOffsetMode = offsetMode;
    }

    private Vector4 ComputeAdjustedRect(Sprite sprite)
    {
        // Base cell rect in pixels (tight inside Multiple mode atlas; full rect with padding for Single)
        Rect r;
        // Falls back to sprite.rect when reading textureRect throws.
        try { r = sprite.textureRect; } catch { r = sprite.rect; }

        float texW = sprite.texture.width;
        float texH = sprite.texture.height;

        // Original cell size in pixels
        float cellW = r.width;
        float cellH = r.height;

        // Clamp scale
        float sx = Mathf.Clamp(frameScaleX, 0.01f, 1f);
        float sy = Mathf.Clamp(frameScaleY, 0.01f, 1f);

        // Target (cropped) size in pixels
        float subW = cellW * sx;
        float subH = cellH * sy;

        // Offset interpretation
        float offX, offY;
        if (offsetMode == OffsetMode.Pixels)
        {
            // Treat frameOffset as pixels inside the cell; clamp so window stays inside the cell
            offX = Mathf.Clamp(frameOffset.x, 0f, Mathf.Max(0f, cellW - subW));
            offY = Mathf.Clamp(frameOffset.y, 0f, Mathf.Max(0f, cellH - subH));
        }
        else
        {
            // Normalized [0..1] across remaining freedom inside the cell
            float nx = Mathf.Clamp01(frameOffset.x);
            float ny = Mathf.Clamp01(frameOffset.y);
            // The window moves across only the leftover space. With offset (0,0) it sits at the
            // cell's min corner. A 64 px cell at scale 0.5 with offset 0.5 gives offX 16, which
            // centers it.
            offX = Mathf.Lerp(0f, Mathf.Max(0f, cellW - subW), nx);
            offY = Mathf.Lerp(0f, Mathf.Max(0f, cellH - subH), ny);
        }

        // Absolute pixel coords of the cropped window (shift by cell origin)
        float pxMin = r.xMin + offX;
        float pyMin = r.yMin + offY;

        // Convert to UVs
        float u0 = pxMin / texW;
        float v0 = pyMin / texH;
        float u1 = (pxMin + subW) / texW;
        float v1 = (pyMin + subH) / texH;

        // Orientation toggle (Unity UV origin bottom-left; some workflows treat top-left)
        if (invertY)
        {
            // Flip V using 1 - v
            float t0 = 1f - v1;
            float t1 = 1f - v0;
            v0 = t0; v1 = t1;
        }

        // Encode to rect format expected by your SSU shader config
        if (rectEncoding == RectEncoding.MinWH)
        {
            // The same cell as above encodes as (0.5, 0, 0.25, 0.25) here versus (0.5, 0, 0.75,
            // 0.25) for MinMax.
            float w = u1 - u0;
            float h = v1 - v0;
            return new Vector4(u0, v0, w, h);
        }
        else // MinMax
        {
            return new Vector4(u0, v0, u1, v1);
        }
    }

    #region Public Controls

    public void Play()
    {
        if (_mat == null || frames == null || frames.Count == 0) return;
        _isPlaying = true;
    }

    public void Pause() => _isPlaying = false;

    public void Stop(bool rewind = true)
    {
        _isPlaying = false;
        if (rewind)
        {
            _frameIndex = 0;
            _timer = 0f;
            PushCurrentRect(force: true);
        }
    }

    public void SetFPS(float newFps) => fps = Mathf.Max(0.1f, newFps);

    public void SetFrames(List<Sprite> newFrames, bool autoPlay = true)
    {
        frames = newFrames ?? new List<Sprite>();
        _frameIndex = 0;
        _timer = 0f;
        // Clearing the last sprite makes the next unforced push in Update write the rect.
        _lastSpritePushed = null; // force push on next Update
        if (frames.Count > 0 && _mat != null)
        {
            PushCurrentRect(force: true);
            _isPlaying = autoPlay;
        }
        else
        {
            _isPlaying = false;
        }
    }

    #endregion
}
