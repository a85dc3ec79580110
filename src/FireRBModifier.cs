/*
 * Adjusts the fire interval and bonk power on the first FireRBAtTarget under a spawned object,
 * with power optionally scaled by a tag count from the item manager.
 */
using UnityEngine;

public class FireRBModifier : SpawnedObjectModifier
{
    public float secondsPerShot = -1f;
    public double bonkerPower = -1d;
    public bool multiplyPowerByTag;
    public SpecialTag tagToMultiply;

    public override void ApplyModifier(GameObject go)
    {
        FireRBAtTarget fireRB = go.GetComponentInChildren<FireRBAtTarget>();
        if (fireRB == null) return;
        if (secondsPerShot > 0f)
        {
            fireRB.SetFireInterval(secondsPerShot);
        }

        // Only positive values override; e.g. power 2 with a tag count of 3 gives 6, while a tag
        // count of 0 gives 0.
        if (bonkerPower > 0d)
        {
            double newPower = bonkerPower;
            if (multiplyPowerByTag)
            {
                newPower *= Singleton.Instance.itemManager.GetItemTagCount(tagToMultiply);
            }
            fireRB.bonkPower = newPower;
        }
    }
}
