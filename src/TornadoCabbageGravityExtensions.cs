/*
 * Sets a cabbage's rigidbody gravity scale, or resets it to a fixed 1 rather than a saved value; a
 * null cabbage or rigidbody is ignored.
 */
using UnityEngine;

public static class TornadoCabbageGravityExtensions
{
    public static void SetGravity(this Cabbage c, float gravityScale)
    {
        if (c != null && c.rb != null)
            c.rb.gravityScale = gravityScale;
    }

    public static void ResetGravity(this Cabbage c)
    {
        if (c != null && c.rb != null)
            c.rb.gravityScale = 1f;
    }
}
