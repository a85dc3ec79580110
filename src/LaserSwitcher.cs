/*
 * Fires a Laser2D from this object along its local +x or -x axis. The direction alternates on each
 * accepted bonk. OnSpawn picks the first direction from startPositive and fires at once only when
 * it is false.
 */
using UnityEngine;

public class LaserSwitcher : MonoBehaviour, IBonkable, ISpawnBehavior
{
    [Header("Refs")]
    [Tooltip("Laser to fire when toggled. If null, will search on this GameObject.")]
    public Laser2D laser;
    [Tooltip("Optional explicit world-space start point for the laser. If null, uses this transform's position.")]
    public Transform startPoint;

    [Header("Behavior")]
    [Tooltip("If true, only bonks from a Ball (or treatAsBall) will toggle the laser.")]
    public bool ballOnly = true;

    [Tooltip("Initial resting direction BEFORE any bonks: +X if true, -X if false. The first bonk flips from this.")]
    public bool startPositive = true;

    // Tracks the NEXT fire positivity. Starts as the opposite of startPositive.
    private bool _firePositiveNext;

    private void Awake()
    {
        // If nothing is found, FireNow does nothing.
        if (laser == null)
            laser = GetComponent<Laser2D>();
    }

    public void OnSpawn()
    {
        // Resting positive fires nothing yet, so the first bonk fires toward -x; resting negative
        // fires toward -x now and the first bonk goes toward +x.
        if (startPositive)
        {
            _firePositiveNext = false;
        }
        else
        {
            FireNow(false);
            _firePositiveNext = true;
        }
    }

    public void Bonk(BonkParams bp)
    {
        if (ballOnly)
        {
            // Accepted when the params flag treatAsBall or carry a ball; null params are rejected.
            bool fromBall = (bp != null && bp.treatAsBall) || (bp?.ball != null);
            if (!fromBall) return;
        }

        FireNow(_firePositiveNext);

        // Flips after each shot; after a positive start, bonks fire -x, +x, -x and so on.
        _firePositiveNext = !_firePositiveNext;
    }

    private void FireNow(bool positive)
    {
        if (laser == null) return;

        // Built from this object's right vector, so rotating the switcher rotates both firing
        // directions.
        Vector2 dir = positive ? (Vector2)transform.right : -(Vector2)transform.right;
        float angleDeg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        Vector2 origin = (startPoint != null) ? (Vector2)startPoint.position : (Vector2)transform.position;

        // ActivateLaser stops any running beam before restarting.
        laser.ActivateLaser(origin, angleDeg);
    }

    public void Remove()
    {
        gameObject.SetActive(false);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
