using UnityEngine;

/// <summary>
/// A kind of liquid (an asset): InteractionEvents names two of them to say what happens when they meet.
/// </summary>
[CreateAssetMenu(fileName = "LiquidType", menuName = "Scriptable Objects/LiquidType")]
public class LiquidType : ScriptableObject
{
}
