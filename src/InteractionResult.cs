/*
 * A value type that bundles a Vector2 position with a Unity.Mathematics int2 pair held in types.
 */
using UnityEngine;

public struct InteractionResult
{
	public Vector2 pos;

	public Unity.Mathematics.int2 types;
}
