/*
 * Fills one museum display slot with a pet or a chaos cabbage, or clears it. Each setter writes
 * the slot's sprite and difficulty material and the tooltip data on a HoverableComponent, whose
 * GameObject is hidden when the slot is empty and shown when it is filled. References are resolved
 * lazily so the setters work whenever they are called.
 */
using UnityEngine;
using UnityEngine.Localization;

public class MuseumHoverable : MonoBehaviour
{
    [Header("Components")]
    public SpriteRenderer spriteRenderer;
    public HoverableComponent hoverable;

    private void Reset()
    {
        EnsureRefs();
    }

    private void Awake()
    {
        EnsureRefs();
    }

    /// <summary>
    /// Falls back to components on this same GameObject; it runs from Reset, Awake and each setter,
    /// so the setters work even before Awake.
    /// </summary>
    private void EnsureRefs()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        if (hoverable == null)
        {
            hoverable = GetComponent<HoverableComponent>();
        }
    }

    public void SetToEmpty()
    {
        EnsureRefs();

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = null;
            spriteRenderer.sharedMaterial = null;
        }

        if (hoverable != null)
        {
            hoverable.image = null;
            hoverable.title = string.Empty;
            hoverable.description = string.Empty;
            hoverable.type = string.Empty;
            // Deactivating the hoverable's GameObject hides the tooltip source; both setters
            // reactivate it.
            hoverable.gameObject.SetActive(false);
        }
    }

    public void SetPet(PetDefinition petDef, Sprite sprite, bool unlocked, int maxDifficulty, Material difficultyMaterial, string descriptionOverride = null)
    {
        EnsureRefs();

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = sprite;
            spriteRenderer.sharedMaterial = difficultyMaterial;
        }

        // Without a hoverable, only the sprite and material are updated.
        if (hoverable == null)
        {
            return;
        }

        hoverable.gameObject.SetActive(true);
        hoverable.image = sprite;
        // The type label is localized, while the difficulty line's prefix is a fixed English
        // string.
        hoverable.type = LanguageManager.petSingular.GetLocalizedString();

        if (petDef != null)
        {
            hoverable.title = petDef.GetDisplayName();
        }
        else
        {
            hoverable.title = "Unknown Pet";
        }

        // A non-empty override replaces the whole difficulty line.
        hoverable.description = !string.IsNullOrEmpty(descriptionOverride)
            ? descriptionOverride
            : "Best clear difficulty: " + GetDifficultyLabel(maxDifficulty);
    }

    public void SetChaosCabbage(ChaosCabbageSO cabbage, Sprite sprite, bool unlocked, int maxDifficulty, Material difficultyMaterial, string descriptionOverride = null)
    {
        EnsureRefs();

        // Sprite choice order: the cabbage item's icon, then its GetImage result, then the passed
        // sprite.
        Sprite bagSprite = null;
        if (cabbage != null && cabbage.item != null)
        {
            bagSprite = cabbage.item.icon;
            if (bagSprite == null)
            {
                bagSprite = cabbage.item.GetImage();
            }
        }

        if (bagSprite == null)
        {
            bagSprite = sprite;
        }

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = bagSprite;
            spriteRenderer.sharedMaterial = difficultyMaterial;
        }

        if (hoverable == null)
        {
            return;
        }

        hoverable.gameObject.SetActive(true);
        hoverable.image = bagSprite;
        hoverable.type = LanguageManager.chaosCabbage.GetLocalizedString();

        if (cabbage != null)
        {
            // Uses the localized name when one is set, otherwise the plain displayName string.
            if (cabbage.displayNameLoc != null && !cabbage.displayNameLoc.IsEmpty)
            {
                hoverable.title = cabbage.displayNameLoc.GetLocalizedString();
            }
            else
            {
                hoverable.title = cabbage.displayName;
            }
        }
        else
        {
            hoverable.title = "Unknown Cabbage";
        }

        hoverable.description = !string.IsNullOrEmpty(descriptionOverride)
            ? descriptionOverride
            : "Best clear difficulty: " + GetDifficultyLabel(maxDifficulty);
    }

    /// <summary>
    /// Maps 1 or less (including 0 and negatives) to easy, 2 to medium and anything higher to hard,
    /// so 5 reads as hard.
    /// </summary>
    private string GetDifficultyLabel(int diff)
    {
        if (diff <= 1)
        {
            return LanguageManager.difficultyEasy.GetLocalizedString();
        }
        if (diff == 2)
        {
            return LanguageManager.difficultyMedium.GetLocalizedString();
        }
        return LanguageManager.difficultyHard.GetLocalizedString();
    }
}
