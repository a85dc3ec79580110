/*
 * Drives one displayed letter. It shows a single upper-cased character, switches between a normal
 * look and a word-formed look, and when popped plays effects, optionally launches a ball and
 * deactivates itself. Visual changes go through SetMaterial and SetColor, which touch whichever of
 * the text, the child mesh renderer and the child sprite renderer exist; the renderers are looked
 * up once in Awake. Enabling restores the normal look and plays the spawn feedback, so a reused
 * letter starts without its earlier highlight.
 */
using UnityEngine;
using TMPro;
using MoreMountains.Feedbacks;

public class OuijaLetter : MonoBehaviour
{
    [Header("Refs")]
    public TMP_Text letterText;

    [Tooltip("Played when the letter is spawned/appears")]
    public MMF_Player spawnFeel;

    [Tooltip("Played when this letter is confirmed as part of a formed word")]
    public MMF_Player wordFormedFeel;

    [Header("Colors")]
    [Tooltip("If true, apply the colors below in addition to any material swap.")]
    public bool useColorTint = true;

    public Color normalColor = Color.white;
    public Color wordFormedColor = new Color(1f, 0.95f, 0.25f, 1f); // yellow-ish

    [Header("Materials (optional)")]
    public Material normalMaterial;
    public Material wordFormedMaterial;

    [Header("VFX / SFX")]
    public PooledObjectData wordFormedVFX;
    public SFXInfo wordFormedSFX;
    public PooledObjectData popVFX;
    public SFXInfo popSFX;

    private MeshRenderer _meshRenderer;
    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// Lets the mesh tint change per renderer through SetPropertyBlock without creating a material
    /// instance.
    /// </summary>
    private MaterialPropertyBlock _mpb;

    private void Awake()
    {
        // Passing true also finds renderers on inactive children.
        _meshRenderer = GetComponentInChildren<MeshRenderer>(true);
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
        _mpb = new MaterialPropertyBlock();
    }

    private void OnEnable()
    {
        ApplyNormalVisual();
        spawnFeel?.PlayFeedbacks(transform.position);
    }

    public void SetChar(char c)
    {
        if (letterText != null)
        {
            // Only the upper-cased character is stored, e.g. 'q' shows as "Q"; the normal look is
            // then reapplied.
            letterText.text = char.ToUpperInvariant(c).ToString();
        }

        ApplyNormalVisual();
    }

    public void LetterIsPartOfWord()
    {
        ApplyWordFormedVisual();
        wordFormedFeel?.PlayFeedbacks(transform.position);
        wordFormedSFX?.Play(transform.position);
        wordFormedVFX?.Spawn(transform.position, Quaternion.identity);
    }

    public void PopLetter(double ballBonkPower, PooledObjectData ballPool)
    {
        popSFX?.Play(transform.position);
        GameObject spawnedVFX = popVFX?.Spawn(transform.position, Quaternion.identity);
        if (spawnedVFX != null)
        {
            // trigger spawns on the next frame, so we just move the spawned VFX to our current position after the fact.
            spawnedVFX.transform.position = transform.position;
        }

        // A ball is spawned only when a pool is given and the pool manager exists. It gets the
        // bonk value and a random velocity of -1.5..1.5 sideways and 2.5..4 upward.
        if (ballPool != null && (GameSingleton.Instance?.objectPoolManager != null))
        {
            var newBall = GameSingleton.Instance.objectPoolManager.Spawn(ballPool, transform.position, Quaternion.identity);
            var bonker = newBall != null ? newBall.GetComponent<Bonker>() : null;
            if (bonker != null)
            {
                bonker.SetBonkValue(ballBonkPower);
                // slight upward pop
                var rb = bonker.GetComponent<Rigidbody2D>();
                rb.linearVelocity = new Vector2(Random.Range(-1.5f, 1.5f), Random.Range(2.5f, 4f));
            }
        }

        // Deactivation comes last, after the effects and ball have been placed at this letter's
        // position.
        gameObject.SetActive(false);
    }

    public char GetChar()
    {
        // Returns '?' when there is no text; otherwise only the first character counts.
        if (letterText == null || string.IsNullOrEmpty(letterText.text)) return '?';
        return char.ToUpperInvariant(letterText.text[0]);
    }

    private void ApplyNormalVisual()
    {
        SetMaterial(normalMaterial);
        if (useColorTint)
        {
            SetColor(normalColor);
        }
    }

    private void ApplyWordFormedVisual()
    {
        SetMaterial(wordFormedMaterial);
        if (useColorTint)
        {
            SetColor(wordFormedColor);
        }
    }

    private void SetMaterial(Material mat)
    {
        // A null material leaves the current one in place, which keeps both material fields
        // optional.
        if (mat == null) return;

        if (_meshRenderer != null)
        {
            _meshRenderer.sharedMaterial = mat;
        }

        if (_spriteRenderer != null)
        {
            _spriteRenderer.sharedMaterial = mat;
        }
    }

    private void SetColor(Color c)
    {
        if (letterText != null)
        {
            letterText.color = c;
        }

        if (_spriteRenderer != null)
        {
            _spriteRenderer.color = c;
        }

        if (_meshRenderer != null)
        {
            _meshRenderer.GetPropertyBlock(_mpb);
            // The tint reaches the mesh only if its shader reads a "_Color" property.
            _mpb.SetColor("_Color", c);
            _meshRenderer.SetPropertyBlock(_mpb);
        }
    }

    private void OnValidate()
    {
        // Reapplies the normal look in the editor when inspector values change, but only while the
        // letter is active and enabled.
        if (isActiveAndEnabled)
        {
            ApplyNormalVisual();
        }
    }
}
