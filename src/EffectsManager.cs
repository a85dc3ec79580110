/*
 * Holds whether fluid effects are on, set through SetFluidVFX.
 */
using UnityEngine;

public class EffectsManager : MonoBehaviour
{
    public bool fluidsOn;

    public void SetFluidVFX(bool isOn)
    {
        fluidsOn=isOn;
    }
}
