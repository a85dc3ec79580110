using UnityEngine;

/// <summary>
/// Spins its body faster each time a ball bounces: every ball collision adds angularVelocityIncrease (in the
/// direction it already turns), up to maxAngularVelocity. With increaseOnCollisionWithTag, only bounces off
/// objects whose ObjectTags hold tagToCollide count. The spin goes back to its starting speed on enable.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class IncreaseAngularVelocityWithBallBounce : MonoBehaviour
{
    public float angularVelocityIncrease = 30f;
    public float maxAngularVelocity = 1080f;
    public bool increaseOnCollisionWithTag;
    public SpecialTag tagToCollide;

    private Rigidbody2D rb;
    private float startAngularVelocity;

    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        startAngularVelocity = rb.angularVelocity;
    }

    void OnEnable()
    {
        rb.angularVelocity = startAngularVelocity;
        Ball.BallCollidedEvent += OnBallCollided;
    }

    void OnDisable()
    {
        Ball.BallCollidedEvent -= OnBallCollided;
    }

    void OnBallCollided(Ball ball, Collision2D collision)
    {
        if (PauseManager.IsPaused()) return;
        if (increaseOnCollisionWithTag)
        {
            ObjectTags tags = collision != null && collision.gameObject != null
                ? collision.gameObject.GetComponentInChildren<ObjectTags>() : null;
            if (tags == null || tags.tags == null || !tags.tags.Contains(tagToCollide)) return;
        }

        float sign = rb.angularVelocity < 0f ? -1f : 1f;
        float speed = Mathf.Min(Mathf.Abs(rb.angularVelocity) + angularVelocityIncrease, maxAngularVelocity);
        rb.angularVelocity = sign * speed;
    }
}
