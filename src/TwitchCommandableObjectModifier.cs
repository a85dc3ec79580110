/*
 * Enables or disables the controls of the first TwitchCommandableObject under a spawned object,
 * matching one switch to each control by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TwitchCommandableObjectModifier : SpawnedObjectModifier
{
    public List<bool> controlEnableDisableSwitches = new List<bool>();

    public override void ApplyModifier(GameObject go)
    {
        TwitchCommandableObject twitchObject = go.GetComponentInChildren<TwitchCommandableObject>();
        if (twitchObject == null) return;
        // Applied only when there is at least one switch and no more switches than controls.
        // Controls past the end of the list are left as they are; e.g. 2 switches on 3 controls
        // change controls 0 and 1.
        if (controlEnableDisableSwitches != null && controlEnableDisableSwitches.Count > 0 && twitchObject.controls.Count >= controlEnableDisableSwitches.Count)
        {
            for (int i = 0; i < controlEnableDisableSwitches.Count; i++)
            {
                if(controlEnableDisableSwitches[i])
                    twitchObject.controls[i].ExternalEnableControl();
                else
                    twitchObject.controls[i].ExternalDisableControl();
            }
        }
    }
}
