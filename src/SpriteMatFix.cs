/*
 * Gives this sprite renderer its own copy of its material when it starts.
 */
using UnityEngine;

public class SpriteMatFix : MonoBehaviour
{
    void Start()
    {
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        sprite.material = new Material(sprite.material);
    }
}
