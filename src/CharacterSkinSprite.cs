/*
 * Sets a SpriteRenderer's sprite from the skin held by Singleton.Instance.skinManager. A fixed
 * direction is applied once in OnEnable, while faceCursor mode picks the sprite again every frame
 * from the mouse position. Changing spriteDir to a fixed direction at runtime has no effect until
 * the component is enabled again.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterSkinSprite : MonoBehaviour
{
    // Is assigned in the inspector
    public SpriteRenderer spriteRenderer;

    public enum SpriteDir { up, down, left, right, faceCursor }
    public SpriteDir spriteDir;

    void OnEnable()
    {
        // Lets the renderer be left unassigned when it sits on the same GameObject.
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (spriteDir == SpriteDir.faceCursor)
        {
            UpdateFacingToCursor();
            // Returns early because faceCursor has no case in the switch below; Update keeps it
            // current from here on.
            return;
        }

        switch (spriteDir)
        {
            case SpriteDir.up:
                spriteRenderer.sprite = Singleton.Instance.skinManager.currentSkin.upSprite;
                break;
            case SpriteDir.down:
                spriteRenderer.sprite = Singleton.Instance.skinManager.currentSkin.downSprite;
                break;
            case SpriteDir.left:
                spriteRenderer.sprite = Singleton.Instance.skinManager.currentSkin.leftSprite;
                break;
            case SpriteDir.right:
                spriteRenderer.sprite = Singleton.Instance.skinManager.currentSkin.rightSprite;
                break;
        }
    }

    void Update()
    {
        if (spriteDir == SpriteDir.faceCursor)
        {
            UpdateFacingToCursor();
        }
    }

    void UpdateFacingToCursor()
    {
        if (Singleton.Instance == null
            || Singleton.Instance.playerInputManager == null
            || spriteRenderer == null)
        {
            return;
        }

        Vector2 cursorWorld = Singleton.Instance.playerInputManager.mousePosWorldSpace;
        Vector2 dir = cursorWorld - (Vector2)transform.position;
        // The squared length 0.0001 equals a distance of 0.01 units; closer than that, the
        // direction is too short to choose a side, so the previous sprite stays.
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Skin skin = Singleton.Instance.skinManager.currentSkin;

        // Ties go to the horizontal sprites: (1, -1) shows right, while (0.2, -0.5) shows down.
        bool preferHorizontal = Mathf.Abs(dir.x) >= Mathf.Abs(dir.y);
        if (preferHorizontal)
        {
            if (dir.x >= 0f)
            {
                spriteRenderer.sprite = skin.rightSprite;
            }
            else
            {
                spriteRenderer.sprite = skin.leftSprite;
            }
        }
        else
        {
            if (dir.y >= 0f)
            {
                spriteRenderer.sprite = skin.upSprite;
            }
            else
            {
                spriteRenderer.sprite = skin.downSprite;
            }
        }
    }
}
