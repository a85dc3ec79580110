/*
 * A serializable enum naming three keys, with implicit values 0, 1 and 2.
 */
using UnityEngine;

[System.Serializable]
public enum TwitchFeatureKey
{
	Avatars,
	Predictions,
	SpecialMapLayers,

}
