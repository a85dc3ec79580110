using UnityEngine;

/// <summary>
/// The shop's leave button: a click finishes the shop's map point, as any finished point does.
/// </summary>
public class OnClickLeaveShop : MonoBehaviour, IButtonBehavior
{
    public void ButtonDown()
    {
        Singleton.Instance.runManager.ExitMapPoint();
    }

    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
