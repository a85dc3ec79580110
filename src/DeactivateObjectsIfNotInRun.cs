/*
 * On enable, shows the listed objects only while the run manager reports an active run and hides
 * them otherwise; the check runs only at enable time.
 */
using System.Collections.Generic;
using UnityEngine;

public class DeactivateObjectsIfNotInRun : MonoBehaviour
{
    public List<GameObject> objectsToSet;

    private void OnEnable()
    {
        if (!Singleton.Instance.runManager.IsInRun())
        {
            foreach (var item in objectsToSet)
            {
                item.SetActive(false);
            }
        }
        else
        {
            foreach (var item in objectsToSet)
            {
                item.SetActive(true);
            }
        }
    }
}
