/*
 * Keeps a TMP text showing the current pet's display name. It refreshes when enabled and whenever
 * the owned-pets change event fires while the component is enabled.
 */
using TMPro;
using UnityEngine;

public class SetTextToCurrentPet : MonoBehaviour
{
    [SerializeField]
    private TMP_Text targetText;

    private void Reset()
    {
        // Fills the reference from this GameObject when the component is added or reset in the
        // editor.
        if (!targetText)
        {
            targetText = GetComponent<TMP_Text>();
        }
    }

    private void OnEnable()
    {
        if (!targetText)
        {
            targetText = GetComponent<TMP_Text>();
        }

        // Paired with the removal in OnDisable, so a disabled object gets no updates; OnEnable
        // refreshes it again.
        PetManager.OwnedPetsChangedEvent += OnPetsChanged;
        UpdateNow();
    }

    private void OnDisable()
    {
        PetManager.OwnedPetsChangedEvent -= OnPetsChanged;
    }
    private void OnPetsChanged(System.Collections.Generic.List<PetDefinition> _)
    {
        UpdateNow();
    }

    public void UpdateNow()
    {
        if (!targetText) return;

        var pet = Singleton.Instance?.petManager?.currentPet;
        // No pet, or a null display name, shows an empty string rather than stale text.
        if (pet == null)
        {
            targetText.text = "";
            return;
        }

        targetText.text = pet.GetDisplayName() ?? "";
    }
}
