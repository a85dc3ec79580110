/*
 * Each frame, copies the world positions of the listed transforms into the LineRenderer in list
 * order, so the line follows them.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(LineRenderer))]
public class LineBetweenPoints : MonoBehaviour
{
    [Tooltip("Assign the transforms you want the line to connect")]
    public List<Transform> points;

    private LineRenderer lr;

    void Awake()
    {
        lr = GetComponent<LineRenderer>();
        lr.useWorldSpace = true;
    }

    void Update()
    {
        if (points == null) return;

        // The count is reset every frame, so edits to the list take effect at once.
        lr.positionCount = points.Count;
        for (int i = 0; i < points.Count; i++)
        {
            lr.SetPosition(i, points[i].position);
        }
    }
}
