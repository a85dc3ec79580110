using UnityEngine;

/// <summary>
/// Put beside an IHoverable to change what its hover panel says; passed to the IHoverable text getters.
/// </summary>
public class HoverableModifier : MonoBehaviour
{
}
