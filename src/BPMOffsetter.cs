using UnityEngine;

public class BPMOffsetter : MonoBehaviour
{
    public float offsetPerObject = 0.25f;

    /// <summary>
    /// Child i gets offsetPerObject * i in GetComponentsInChildren order. At 0.25, the third one
    /// gets 0.5.
    /// </summary>
    void Awake()
    {
        // Find all scripts that implement IBPM on this object and its children
        var bpmObjects = GetComponentsInChildren<IBPM>();

        // Apply time offsets to each of them in order
        for (int i = 0; i < bpmObjects.Length; i++)
        {
            bpmObjects[i].OffsetBeat(offsetPerObject * i);
        }
    }
}
