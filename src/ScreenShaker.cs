/*
 * Plays the assigned feedback player at this object's position, scaling its effect by the given
 * intensity.
 */
using MoreMountains.Feedbacks;
using UnityEngine;
public class ScreenShaker : MonoBehaviour
{
    public MMF_Player shakePlayer;
    public void ShakeScreen(float intensity = 1f)
    {
        shakePlayer.PlayFeedbacks(transform.position,intensity,false);
    }
}
