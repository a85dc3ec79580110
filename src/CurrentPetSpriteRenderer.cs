/*
 * Shows the current pet's sprite for one facing direction. It falls back to the down-facing sprite
 * on enable and whenever the owned pets change.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class CurrentPetSpriteRenderer : MonoBehaviour
{
    [SerializeField] private SpriteRenderer targetRenderer;

    public bool HasSprite()
    {
        if (targetRenderer.sprite == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the Editor, which fills the field
    /// from the required SpriteRenderer.
    /// </summary>
    private void Reset()
    {
        if (!targetRenderer)
        {
            targetRenderer = GetComponent<SpriteRenderer>();
        }
    }

    private void OnEnable()
    {
        PetManager.OwnedPetsChangedEvent += OnPetsChanged;
        SetDown();
    }

    private void OnDisable()
    {
        PetManager.OwnedPetsChangedEvent -= OnPetsChanged;
    }
        
    private void OnPetsChanged(List<PetDefinition> /*new owned list*/ _) => SetDown();

    private PetDefinition CurrentPet() 
    {
        var singleton = Singleton.Instance;

        // Returns null when the singleton, pet manager or current pet is missing, and Apply then
        // clears the sprite.
        return singleton?.petManager?.currentPet;
    }
    

    public void SetDown()  => Apply(CurrentPet()?.downSprite);
    public void SetLeft()  => Apply(CurrentPet()?.leftSprite);
    public void SetRight() => Apply(CurrentPet()?.rightSprite);
    public void SetUp()    => Apply(CurrentPet()?.upSprite);

    
    private void Apply(Sprite s) {
        if (!targetRenderer) return;
        targetRenderer.sprite = s;
    }
}
