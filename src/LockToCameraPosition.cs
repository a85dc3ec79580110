/*
 * Aligns this object with the camera rig on the chosen axes, plus an offset. Parent mode snaps
 * once on enable and then parents to the rig, so the hierarchy carries it along. Position mode
 * copies the rig position every LateUpdate. ExecuteAlways runs this in the editor too.
 */
using UnityEngine;

[ExecuteAlways]
public class LockToCameraPosition : MonoBehaviour
{
    public enum LockMode{parent,position}
    
    Transform cameraRig;

    public Vector3 positionOffset=Vector3.zero;

    public bool lockX=true;
    public bool lockY = true;
    public bool lockZ=false;

    public LockMode lockMode;

void OnEnable()
{
    if (Singleton.Instance != null)
    {
        // If the singleton is missing at enable, parent mode does nothing.
        cameraRig = Singleton.Instance.cameraManager.cameraRig;

        if (lockMode == LockMode.parent)
        {
            Vector3 pos = transform.position;


            if (lockX) pos.x = cameraRig.position.x + positionOffset.x;
            if (lockY) pos.y = cameraRig.position.y + positionOffset.y;
            if (lockZ) pos.z = cameraRig.position.z + positionOffset.z;

            transform.position = pos;

            // Parenting after the snap keeps the snapped world position.
            transform.parent = cameraRig;
        }
    }
}

/// <summary>
/// LateUpdate runs after all Update calls, so rig moves made there are already applied.
/// </summary>
void LateUpdate()
    {
        if(lockMode == LockMode.position)UpdatePos();
       
    }

void UpdatePos()
{
    if (cameraRig == null && Singleton.Instance != null)
        cameraRig = Singleton.Instance.cameraManager.cameraRig;

    if (cameraRig == null)
        return;

    // Example: rig at (10,2,-10), offset (0,1,0), Z unlocked gives (10,3,own z).
    Vector3 targetPos = cameraRig.position + positionOffset;
    Vector3 pos = transform.position;

    if (lockX) pos.x = targetPos.x;
    if (lockY) pos.y = targetPos.y;
    if (lockZ) pos.z = targetPos.z;

    transform.position = pos;
}

}
