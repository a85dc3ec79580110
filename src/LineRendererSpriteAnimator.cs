/*
 * Animates a LineRenderer by putting sprite frames into its material: each frame's atlas texture
 * is set with a UV scale and offset that crop it to that sprite's rectangle. Awake picks or clones
 * the material and caches the shader property IDs. OnEnable starts at frame 0 or a random frame,
 * and Update advances the frame at fps, either looping or holding the last frame. The public
 * controls change the same index, timer and playing flag that Update reads.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class LineRendererSpriteAnimator : MonoBehaviour
{
    [Header("Animation")]
    [Tooltip("Frames in order. Use sliced Sprites from your spritesheet.")]
    public List<Sprite> frames = new List<Sprite>();

    [Tooltip("Playback speed in frames per second.")]
    [Min(0.1f)] public float fps = 24f;

    [Tooltip("Start playing automatically on enable.")]
    public bool playOnEnable = true;

    [Tooltip("Loop when reaching the last frame.")]
    public bool loop = true;

    [Tooltip("Start from a random frame (handy for multiple lightning instances).")]
    public bool randomStartFrame = false;

    [Header("Material")]
    [Tooltip("If true, clones the LineRenderer's material at runtime to avoid modifying shared materials.")]
    public bool useMaterialInstance = true;

    [Tooltip("Optional: Assign a material to use for the animation. If left empty, the current LR material is used/cloned.")]
    public Material overrideMaterial;

    private LineRenderer _lr;
    private Material _mat;
    private int _texPropId_MainTex;
    private int _texPropId_BaseMap;   // URP Sprite-Lit uses _BaseMap

    private float _timer;
    private int _frameIndex;
    private bool _isPlaying;

    void Awake()
    {
        _lr = GetComponent<LineRenderer>();
        // get mat
        var baseMat = overrideMaterial != null ? overrideMaterial : _lr.sharedMaterial;
        // With useMaterialInstance on, ApplyFrame edits a copy rather than the shared material
        // asset; otherwise the base material itself is changed.
        _mat = useMaterialInstance ? new Material(baseMat) : baseMat;
        _lr.material = _mat;
        // cache property IDs
        _texPropId_MainTex = Shader.PropertyToID("_MainTex");
        _texPropId_BaseMap = Shader.PropertyToID("_BaseMap");
    }

    void OnEnable()
    {
        if (frames == null || frames.Count == 0)
        {
            _isPlaying = false;
            return;
        }

        // The integer Random.Range excludes its maximum, so the start index is always a valid
        // frame.
        _frameIndex = randomStartFrame ? Random.Range(0, frames.Count) : 0;
        _timer = 0f;
        ApplyFrame(_frameIndex);
        _isPlaying = playOnEnable;
    }

    void Update()
    {
        if (!_isPlaying || frames == null || frames.Count == 0 || fps <= 0f) return;

        _timer += Time.deltaTime;
        float frameTime = 1f / fps;

        // The while loop lets one long frame skip several sprites; at 24 fps frameTime is about
        // 0.0417 s, so a 0.1 s deltaTime advances two frames and leaves about 0.017 s in _timer.
        while (_timer >= frameTime)
        {
            _timer -= frameTime;
            _frameIndex++;

            if (_frameIndex >= frames.Count)
            {
                if (loop)
                {
                    _frameIndex = 0;
                }
                else
                {
                    // Without looping, playback holds on the last frame, which the previous step
                    // already applied, so the loop breaks before ApplyFrame.
                    _frameIndex = frames.Count - 1;
                    _isPlaying = false;
                    break;
                }
            }

            ApplyFrame(_frameIndex);
        }
    }

    private void ApplyFrame(int index)
    {
        if (_mat == null) return;
        var sprite = frames[index];
        if (sprite == null) return;

        //The atlas page texture
        var tex = sprite.texture;
        if (tex == null) return;

        var rect = sprite.textureRect;
        var texSize = new Vector2(tex.width, tex.height);
        // Scale and offset give the sprite's rect as a fraction of the whole texture; a 64x64
        // sprite at (128,0) in a 256x256 texture gives scale (0.25,0.25) and offset (0.5,0).
        var scale = new Vector2(rect.width / texSize.x, rect.height / texSize.y);
        var offset = new Vector2(rect.x / texSize.x, rect.y / texSize.y);

        // both, so we work with built-in or URP Sprite-Lit
        SetTextureWithRect(_texPropId_BaseMap, tex, offset, scale);
        SetTextureWithRect(_texPropId_MainTex, tex, offset, scale);
    }

    private void SetTextureWithRect(int propId, Texture tex, Vector2 offset, Vector2 scale)
    {
        // A property the shader lacks is skipped, so a material with only one of the two texture
        // slots still works.
        if (!_mat.HasProperty(propId)) return;
        _mat.SetTexture(propId, tex);
        _mat.SetTextureScale(propId, scale);
        _mat.SetTextureOffset(propId, offset);
    }

    // public controls

    public void Play()
    {
        if (frames == null || frames.Count == 0) return;
        _isPlaying = true;
    }

    public void Pause()
    {
        _isPlaying = false;
    }

    public void Stop(bool rewind = true)
    {
        _isPlaying = false;
        if (rewind)
        {
            _frameIndex = 0;
            _timer = 0f;
            if (frames != null && frames.Count > 0) ApplyFrame(_frameIndex);
        }
    }

    public void SetFPS(float newFps)
    {
        fps = Mathf.Max(0.1f, newFps);
    }

    public void SetFrames(List<Sprite> newFrames, bool autoPlay = true)
    {
        frames = newFrames ?? new List<Sprite>();
        _frameIndex = 0;
        _timer = 0f;
        if (frames.Count > 0)
        {
            ApplyFrame(0);
            _isPlaying = autoPlay;
        }
        else
        {
            _isPlaying = false;
        }
    }

    public void NextFrame()
    {
        if (frames == null || frames.Count == 0) return;
        // Manual stepping wraps whether or not loop is on, and it leaves _timer and the playing
        // flag unchanged.
        _frameIndex = (_frameIndex + 1) % frames.Count;
        ApplyFrame(_frameIndex);
    }

    public void PreviousFrame()
    {
        if (frames == null || frames.Count == 0) return;
        // Adding frames.Count before the modulo keeps the result non-negative, so stepping back
        // from index 0 lands on the last frame.
        _frameIndex = (_frameIndex - 1 + frames.Count) % frames.Count;
        ApplyFrame(_frameIndex);
    }
}
