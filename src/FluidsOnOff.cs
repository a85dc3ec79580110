/*
 * Shows or hides the fluids object whenever this component is enabled, following the effects
 * manager's fluidsOn setting.
 */
using UnityEngine;

public class FluidsOnOff : MonoBehaviour
{
    public GameObject fluidsParent;

    void OnEnable()
    {
        
        if (Singleton.Instance.effectsManager.fluidsOn) {
            

            fluidsParent.SetActive(true);
        }
        else
        {

        print("off");
        fluidsParent.SetActive(false);
        }
    }
}
