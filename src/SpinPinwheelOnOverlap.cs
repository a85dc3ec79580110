/*
 * Applies torque every physics step to any Pinwheel whose collider stays inside this trigger,
 * optionally scaled by the linked ForceZone's multiplier.
 */
using UnityEngine;

public class SpinPinwheelOnOverlap : MonoBehaviour
{
    public float torque = 5f;
    public bool multiplyByForceZone = true;
    public ForceZone forceZone;
    private void OnTriggerStay2D(Collider2D other)
    {
        var pinwheel = other.GetComponentInParent<Pinwheel>();
        if (pinwheel != null)
        {
            // Torque is scaled by the fixed step. With torque 5 and a step of 0.02, each step
            // applies 0.1 before the zone multiplier.
            float finalTorque = torque * Time.fixedDeltaTime;
            if (multiplyByForceZone)
                finalTorque *= forceZone.multiplier;
            pinwheel.ApplyTorque(finalTorque);
        }
    }
}
