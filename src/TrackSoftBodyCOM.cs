/*
 * Each frame, snaps this object onto the assigned soft body's centre-of-mass position.
 */
using UnityEngine;

public class TrackSoftBodyCOM : MonoBehaviour
{
    public SoftBodyMaker softBody;

    void Update()
    {
        if (softBody != null)
        {
            transform.position = softBody.centerOfMassPosition;
        }
    }
}
