/*
 * Moves an object left and right along x and turns it around when it passes bounds centred on x =
 * 0. The bounds span the grid width from the shared bounds manager plus padding on each side.
 * Movement is applied either through the transform or through a Rigidbody2D's velocity.
 */
using UnityEngine;

public class MoveBackAndForthWithinXBounds : MonoBehaviour
{
    public enum MoveMode
    {
        Translate,
        RigidbodyLinearVel
    }

    [Tooltip("Movement speed (units per second).")]
    public float speed = 2f;

    [Header("Movement")]
    [Tooltip("How movement is applied. Translate is the original default.")]
    public MoveMode moveMode = MoveMode.Translate;

    [Tooltip("Extra padding added to both left/right bounds.")]
    public float expand = 0.5f;

    [Header("Rigidbody (only used in RigidbodyLinearVel mode)")]
    [SerializeField] private Rigidbody2D rb;

    private int direction = 1;
    private float leftBound;
    private float rightBound;

    /// <summary>
    /// Reset fills the body reference in the editor, and Awake fills it at runtime if it was left
    /// unassigned.
    /// </summary>
    private void Reset()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
    }

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
    }

    void Start()
    {
        float halfWidth = Singleton.Instance.boundsManager.gridBounds.x * 0.5f;
        float originX = 0f;

        // With a grid width of 10 and expand of 0.5, the bounds are -5.5 and 5.5.
        leftBound = originX - halfWidth - expand;
        rightBound = originX + halfWidth + expand;
    }

    void Update()
    {
        switch (moveMode)
        {
            case MoveMode.Translate:
                transform.Translate(Vector2.right * direction * speed * Time.deltaTime);
                break;

            case MoveMode.RigidbodyLinearVel:
            {
                if (rb == null)
                {
                    // With no body assigned, this mode falls back to the same translation as
                    // Translate mode.
                    transform.Translate(Vector2.right * direction * speed * Time.deltaTime);
                }
                else
                {
                    var v = rb.linearVelocity;
                    v.x = direction * speed;
                    rb.linearVelocity = v;
                }
                break;
            }
        }

        // Direction is set toward the inside rather than flipped, so an object that overshoots a
        // bound keeps heading back instead of jittering at the edge.
        if (transform.position.x <= leftBound)
        {
            direction = 1;
        }
        else if (transform.position.x >= rightBound)
        {
            direction = -1;
        }
    }

    private void OnDisable()
    {
        // Clears only the horizontal velocity this component drives, so the body does not keep
        // sliding while disabled. Vertical velocity is left alone.
        if (moveMode == MoveMode.RigidbodyLinearVel && rb != null)
        {
            var v = rb.linearVelocity;
            v.x = 0f;
            rb.linearVelocity = v;
        }
    }
}
