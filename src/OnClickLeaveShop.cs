using UnityEngine;

/// <summary>
/// Start and Update are empty, so this component currently does nothing at runtime.
/// </summary>
public class OnClickLeaveShop : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
