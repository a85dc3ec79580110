/*
 * Serializable Inspector record pairing a feature key with its component, runtime feature
 * reference and enabled flag.
 */
using UnityEngine;

[System.Serializable]
public class FeatureBinding {
    public TwitchFeatureKey key;
    public MonoBehaviour featureComponent;
    [HideInInspector] public ITwitchFeature feature;
    public bool enabled;
}
