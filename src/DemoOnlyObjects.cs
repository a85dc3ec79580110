/*
 * On enable, toggles two object lists by the build manager's demo mode: demoObjects are shown and
 * demoOffObjects hidden in demo builds, and the reverse otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

public class DemoOnlyObjects : MonoBehaviour
{
    public List<GameObject> demoObjects;
    public List<GameObject> demoOffObjects;

    private void OnEnable()
    {
        // Every object in both lists is set in either branch, so no entry keeps its earlier active
        // state.
        if (!Singleton.Instance.buildManager.IsDemoMode())
        {
            foreach (var item in demoObjects)
            {
                item.SetActive(false);
            }
            foreach (var item in demoOffObjects)
            {
                item.SetActive(true);
            }
        }
        else
        {
            foreach (var item in demoObjects)
            {
                item.SetActive(true);
            }
            foreach (var item in demoOffObjects)
            {
                item.SetActive(false);
            }
        }
    }
}
