using UnityEngine;

/// <summary>
/// Перемещает объект с постоянной линейной скоростью независимо от поворотов родителя.
/// Использует Rigidbody2D.linearVelocity.
/// </summary>
public class ConstantVelocityMover : MonoBehaviour
{
    private Rigidbody2D rb;
    public Vector2 velocity;

    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    /// <summary>
    /// Reassigned every physics step, so collisions and forces change the speed for at most one
    /// step.
    /// </summary>
    void FixedUpdate()
    {
        // Просто задаём мировую скорость — не зависит от ротации родителя
        rb.linearVelocity = velocity;
    }
}
