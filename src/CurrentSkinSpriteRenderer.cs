/*
 * Shows the current skin's directional sprites on a SpriteRenderer. While enabled it listens for
 * skin-equip events, and it resets to the down sprite on enable and on each equip; callers choose
 * other directions through the Set methods.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class CurrentSkinSpriteRenderer : MonoBehaviour
{
    [SerializeField]
    private SpriteRenderer targetRenderer;

    private void Reset()
    {
        if (!targetRenderer)
        {
            targetRenderer = GetComponent<SpriteRenderer>();
        }
    }

    private void OnEnable()
    {
        SkinManager.SkinEquippedEvent += OnSkinEquipped;
        SetDown();
    }

    private void OnDisable()
    {
        SkinManager.SkinEquippedEvent -= OnSkinEquipped;
    }

    private void OnSkinEquipped(Skin skin)
    {
        SetDown();
    }

    /// <summary>
    /// Yields null if the singleton, the skin manager or the current skin is missing, and Apply
    /// then sets the renderer's sprite to null.
    /// </summary>
    private Skin CurrentSkin() => Singleton.Instance?.skinManager?.currentSkin;

    public void SetDown()
    {
        Apply(CurrentSkin()?.downSprite);
    }

    public void SetLeft()
    {
        Apply(CurrentSkin()?.leftSprite);
    }

    public void SetRight()
    {
        Apply(CurrentSkin()?.rightSprite);
    }

    public void SetUp()
    {
        Apply(CurrentSkin()?.upSprite);
    }

    private void Apply(Sprite sprite)
    {
        if (!targetRenderer)
        {
            return;
        }

        targetRenderer.sprite = sprite;
    }
}
