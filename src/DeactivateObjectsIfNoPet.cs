/*
 * On enable, turns every listed object off when the pet manager has no current pet and on
 * otherwise, so the check runs again each time this component is re-enabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class DeactivateObjectsIfNoPet : MonoBehaviour
{
    public List<GameObject> objectsToDeactivate;
    private void OnEnable()
    {
        if (Singleton.Instance.petManager.currentPet == null)
        {
            // deactivate pet
            foreach (GameObject go in objectsToDeactivate)
            {
                go.SetActive(false);
            }
        }
        else
        {
            foreach(GameObject go in objectsToDeactivate)
            {
                go.SetActive(true);
            }
        }
    }
}
