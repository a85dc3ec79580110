/*
 * Chooses which of a DialogueCharacter's four directional sprites a SpriteRenderer shows. A fixed
 * direction is set once in OnEnable, while faceCursor and faceWorldPosition are recomputed every
 * Update. Both tracking modes reduce to a 2D offset from this transform, which
 * ApplyDirectionalSprite turns into one sprite by its dominant axis. SetSprite uses the
 * character's chibi sprite when the chosen directional sprite is null. Nothing is drawn while the
 * renderer or character is missing.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterTopDownSprite : MonoBehaviour
{
    // Rendering
    [Header("Rendering")]
    public SpriteRenderer spriteRenderer;

    // Character
    [Header("Character Data")]
    public DialogueCharacter character;
    public enum SpriteDir { up, down, left, right, faceCursor, faceWorldPosition }

    [Header("Direction Mode")]
    public SpriteDir spriteDir = SpriteDir.down;

    [Tooltip("World position this character should face when using faceWorldPosition mode.")]
    public Vector3 worldPositionToFace = Vector3.zero;

    void OnEnable()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        // Without a renderer and a character there is nothing to set; the tracking modes still
        // start working in Update once both are assigned.
        if (spriteRenderer == null || character == null)
            return;

        if (spriteDir == SpriteDir.faceCursor)
        {
            UpdateFacingToCursor();
            return;
        }

        if (spriteDir == SpriteDir.faceWorldPosition)
        {
            UpdateFacingToWorldPosition(worldPositionToFace);
            return;
        }

        switch (spriteDir)
        {
            case SpriteDir.up:
                SetSprite(character.upSprite);
                break;
            case SpriteDir.down:
                SetSprite(character.downSprite);
                break;
            case SpriteDir.left:
                SetSprite(character.leftSprite);
                break;
            case SpriteDir.right:
                SetSprite(character.rightSprite);
                break;
        }
    }

    void Update()
    {
        // Update only serves the two tracking modes; the fixed directions are never reapplied
        // here.
        if (spriteRenderer == null || character == null)
        {
            return;
        }

        if (spriteDir == SpriteDir.faceCursor)
        {
            UpdateFacingToCursor();
            return;
        }

        if (spriteDir == SpriteDir.faceWorldPosition)
        {
            UpdateFacingToWorldPosition(worldPositionToFace);
        }
    }


    /// <summary>
    /// Allows other scripts (for example dialogue strategies) to change
    /// the sprite's facing direction at runtime.
    /// </summary>
    public void SetWorldFacePosition(Vector3 worldPos)
    {
        worldPositionToFace = worldPos;
        // In other modes the position is only stored, and it takes effect once spriteDir becomes
        // faceWorldPosition.
        if (spriteDir == SpriteDir.faceWorldPosition)
        {
            UpdateFacingToWorldPosition(worldPositionToFace);
        }
    }

    void UpdateFacingToCursor()
    {
        if (Singleton.Instance == null
            || Singleton.Instance.playerInputManager == null
            || spriteRenderer == null
            || character == null)
        {
            return;
        }

        Vector2 cursorWorld =
            Singleton.Instance.playerInputManager.mousePosWorldSpace;

        Vector2 direction = cursorWorld - (Vector2)transform.position;
        ApplyDirectionalSprite(direction);
    }

    void UpdateFacingToWorldPosition(Vector3 targetWorldPos)
    {
        if (spriteRenderer == null || character == null)
        {
            return;
        }

        // Z is dropped, so only the offset in the XY plane decides the facing.
        Vector2 direction = (Vector2)targetWorldPos - (Vector2)transform.position;
        ApplyDirectionalSprite(direction);
    }

    void ApplyDirectionalSprite(Vector2 direction)
    {
        // The squared length 0.0001 equals a distance of 0.01 units; a shorter offset keeps the
        // current sprite rather than picking an arbitrary side.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Ties favour horizontal: (-2, 2) gives left and (0.5, 3) gives up.
        bool preferHorizontal = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y);

        if (preferHorizontal)
        {
            if (direction.x >= 0f)
            {
                SetSprite(character.rightSprite);
            }
            else
            {
                SetSprite(character.leftSprite);
            }
        }
        else
        {
            if (direction.y >= 0f)
            {
                SetSprite(character.upSprite);
            }
            else
            {
                SetSprite(character.downSprite);
            }
        }
    }

    void SetSprite(Sprite candidate)
    {
        if (spriteRenderer == null || character == null)
        {
            return;
        }

        // A null directional sprite falls back to the chibi sprite, so a character missing some
        // facings still shows something.
        if (candidate != null)
        {
            spriteRenderer.sprite = candidate;
        }
        else
        {
            spriteRenderer.sprite = character.GetChibiSprite();
        }
    }
}
