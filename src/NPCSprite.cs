/*
 * Holds an inspector-assigned SpriteRenderer reference for other code to use.
 */
using UnityEngine;

public class NPCSprite : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}
