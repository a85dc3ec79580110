/*
 * Sets this object's world rotation to identity when it is enabled, on every frame, or both,
 * depending on two independent flags, which undoes any rotation inherited from its parents at
 * those moments.
 */
using UnityEngine;

public class ResetWorldRotation : MonoBehaviour
{
    [Tooltip("Reset world rotation in OnEnable.")]
    public bool resetOnEnable = true;

    [Tooltip("Reset world rotation in Update each frame.")]
    public bool resetOnUpdate;

    private void OnEnable()
    {
        if (resetOnEnable)
            ResetRotation();
    }

    private void Update()
    {
        if (resetOnUpdate)
            ResetRotation();
    }

    private void ResetRotation()
    {
        transform.rotation = Quaternion.identity;
    }
}
