/*
 * Physics body for one chatter in a marble race: it shows the chatter's name and skin, takes a
 * palette tint, caps its speed and plays bounce feedback scaled by impact speed. OnEnable and
 * Update poll the pause state, and PauseIfNeeded and ResumeIfNeeded freeze and restore the body
 * through cached velocities and a cached body type. SetRBKinematic and SetAsWinner also write that
 * cached body type, so a later resume keeps the body kinematic instead of making it dynamic again.
 * AwardCrown shows the crown, which every enable hides again.
 */
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class Marble : MonoBehaviour
{
    /// <summary>
    /// Upper bound on linear speed in world units per second, applied every physics step.
    /// </summary>
    private const float maxSpeed = 20f;
    
    [Header("Components")]
    public SpriteRenderer chatterSpriteRenderer;
    public SpriteRenderer bubbleSpriteRenderer;
    public TMP_Text chatterNameText;
    public MMF_Player bounceFeel;
    public SFXInfo bounceSFX;
    
    [Header("Physics")]
    public Rigidbody2D rb;

    /// <summary>
    /// Impact speeds mapped onto bounce volume; x is also the threshold below which no sound plays.
    /// </summary>
    public Vector2 inputRelVelocityRange = new Vector2(3f, 15f);
    public Vector2 outputSFXVolRange = new Vector2(0f, 0.5f);

    // Pause tracking
    private bool _paused;
    /// <summary>
    /// Velocities saved when pausing and written back on resume.
    /// </summary>
    private Vector2 _cachedVel;
    private float _cachedAngVel;
    /// <summary>
    /// Body type applied on resume; Dynamic by default, and overwritten by SetRBKinematic and
    /// SetAsWinner.
    /// </summary>
    private RigidbodyType2D _cachedBodyType = RigidbodyType2D.Dynamic;

    [HideInInspector]
    public int assignedColorIndex;
    [HideInInspector]
    public Color assignedColor = Color.white;
    
    /// <summary>
    /// Set only by SetToChatter and null until then.
    /// </summary>
    public ChatterInfo chatterInfo { get; private set; }
    
    public GameObject crown;
    public SFXInfo crownSFX;
    public PooledObjectData crownVFX;

    /// <summary>
    /// Editor-time auto-fill: rb is always overwritten, while the sprite and text are filled only
    /// when empty.
    /// </summary>
    private void Reset()
    {
        rb = GetComponent<Rigidbody2D>();
        if (!chatterSpriteRenderer)
        {
            chatterSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }
        if (!chatterNameText)
        {
            chatterNameText = GetComponentInChildren<TMP_Text>();
        }
    }

    void Awake()
    {
        if (!rb)
        {
            rb = GetComponent<Rigidbody2D>();
        }
    }

    void OnEnable()
    {
        // The crown is hidden on every enable so a reused marble doesn't carry over an earlier
        // winner's crown, and its body is dynamic again after the next resume.
        crown.SetActive(false);
        _cachedBodyType = RigidbodyType2D.Dynamic;
        
        // Without the singleton the pause state is not checked here, but Update still polls it
        // every frame.
        if (Singleton.Instance == null)
        {
            return;
        }

        if (PauseManager.IsPaused())
        {
            PauseIfNeeded();
        }
        else
        {
            ResumeIfNeeded();
        }
    }

    void Update()
    {
        // OnEnable should cover most cases; this guards late spawn during pause.
        if (PauseManager.IsPaused())
        {
            // Both helpers return early when already in the wanted state, so the per-frame poll
            // only does work on a transition.
            PauseIfNeeded();
        }
        else
        {
            ResumeIfNeeded();
        }
    }

    void FixedUpdate()
    {
        // Clamp linear velocity to maxSpeed while preserving direction.
        if (rb.linearVelocity.magnitude > maxSpeed)
        {
            // Example: a velocity of (30, 40) has magnitude 50 and becomes (12, 16), keeping its
            // direction.
            rb.linearVelocity = rb.linearVelocity.normalized * maxSpeed;
        }
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        // One impact speed drives both the feedback intensity and the sound volume.
        float inputRelVelocity = collision.relativeVelocity.magnitude;
        
        if (bounceFeel != null)
        {
            bounceFeel.PlayFeedbacks(transform.position, inputRelVelocity);
        }

        // Strictly greater, so an impact exactly at the lower bound stays silent.
        if (inputRelVelocity > inputRelVelocityRange.x)
        {
            float outputBounceVolume = Helpers.RemapClamped(inputRelVelocity, inputRelVelocityRange.x, inputRelVelocityRange.y, outputSFXVolRange.x, outputSFXVolRange.y);
            bounceSFX.Play(transform.position, outputBounceVolume);
        }
    }

    public void SetToChatter(ChatterInfo info)
    {
        // A null info is ignored and the marble keeps its previous chatter.
        if (info == null)
        {
            return;
        }

        chatterInfo = info;

        if (chatterNameText)
        {
            chatterNameText.text = info.username;
        }

        if (chatterSpriteRenderer && info.skin)
        {
            chatterSpriteRenderer.sprite = info.skin.downSprite;
        }
    }

    public void AssignColor(int colorIndex)
    {
        // Without the palette nothing changes, including assignedColorIndex and assignedColor.
        if (MarbleSingleton.Instance?.marbleRaceGlobal == null)
        {
            return;
        }
        
        // Resolve color from the palette
        Color c = MarbleSingleton.Instance.marbleRaceGlobal.GetColor(colorIndex);

        // Tint bubble (pet frame)
        if (bubbleSpriteRenderer)
        {
            bubbleSpriteRenderer.color = c;
        }

        if (chatterNameText)
        {
            // The name gets the palette hue at full opacity, while the bubble keeps the palette's
            // alpha.
            Color textColor = c;
            textColor.a = 1f;
            chatterNameText.color = textColor;
        }
        
        assignedColorIndex = colorIndex;
        assignedColor = c;
    }

    private void PauseIfNeeded()
    {
        // Skips only while already paused and still kinematic; if the body was made non-kinematic
        // during a pause, its current velocities are cached and it is frozen again.
        if (_paused && rb.bodyType == RigidbodyType2D.Kinematic)
        {
            return;
        }
        _paused = true;

        if (rb != null)
        {
            _cachedVel = rb.linearVelocity;
            _cachedAngVel = rb.angularVelocity;

            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }
    }

    private void ResumeIfNeeded()
    {
        // Acts only after a pause, so velocities set while running are never overwritten.
        if (!_paused)
        {
            return;
        }
        _paused = false;

        if (rb != null)
        {
            rb.bodyType = _cachedBodyType;
            rb.linearVelocity = _cachedVel;
            rb.angularVelocity = _cachedAngVel;
        }
    }

    public void SetRBKinematic()
    {
        // The cached values are zeroed too, so a later pause and resume cannot restore motion or a
        // dynamic body.
        _cachedBodyType = RigidbodyType2D.Kinematic;
        _cachedVel = Vector2.zero;
        _cachedAngVel = 0f;
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
    }

    public void SetAsWinner()
    {
        // The chatter sprite is drawn above its bubble.
        chatterSpriteRenderer.sortingOrder = 10;
        bubbleSpriteRenderer.sortingOrder = 9;
        
        
        // With its collider off and a kinematic body the winner stops interacting with the track;
        // unlike SetRBKinematic, velocities are not zeroed.
        GetComponent<Collider2D>().enabled = false;
        _cachedBodyType = RigidbodyType2D.Kinematic;
        rb.bodyType = RigidbodyType2D.Kinematic;
    }

    public void AwardCrown()
    {
        crown.SetActive(true);

        // The crown sound plays with no position; the effect spawns at the crown.
        crownSFX.Play();
        if (crownVFX)
        {
            crownVFX.Spawn(crown.transform.position);
        }
    }
}
