/*
 * Rebuilds this object's children as prefab copies laid along an Archimedean spiral, where radius
 * = startRadius + tightness × angle. Copies are spaced by roughly equal arc length and each is
 * turned to its spiral angle.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CreateSpiral : MonoBehaviour
{
    [Tooltip("Prefab to copy along the spiral")]
    public GameObject prefab;

    [Tooltip("Starting radius of the spiral")]
    public float startRadius = 0f;

    [Tooltip("Ending radius of the spiral")]
    public float endRadius = 5f;

    [Tooltip("Arc-length distance between consecutive objects along the spiral")]
    public float distanceBetweenObjects = 1f;

    [Tooltip("Tightness factor (controls radial growth per radian)")]
    public float tightness = 1f;

    [Tooltip("Additional rotation offset applied to each object (in degrees)")]
    public float rotationOffsetDegrees = 0f;

    public void CreateSpiralButton()
    {
        if (prefab == null)
        {
            Debug.LogWarning("CreateSpiral: Please assign a prefab.");
            return;
        }

        // Remove existing spiral children
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            // This removes every child, not only earlier spiral copies. It runs last to first so
            // indices stay valid, and edit mode needs DestroyImmediate.
            if (Application.isPlaying)
                Destroy(transform.GetChild(i).gameObject);
            else
                DestroyImmediate(transform.GetChild(i).gameObject);
        }

        float angle = 0f;
        float radius = startRadius;

        // Placement stops once the radius passes endRadius. If startRadius already exceeds
        // endRadius, nothing is spawned.
        while (radius <= endRadius)
        {
            // Position on spiral
            Vector3 localPos = new Vector3(
                radius * Mathf.Cos(angle),
                radius * Mathf.Sin(angle),
                0f
            );

            // Instantiate prefab
            GameObject instance = null;

            instance = Instantiate(prefab, transform);

            if (instance != null)
            {
                instance.transform.SetParent(this.transform, false);
                instance.transform.localPosition = localPos;

                // Rotation = angle in degrees + offset
                float rotDeg = angle * Mathf.Rad2Deg + rotationOffsetDegrees;
                // An angle of 1 rad gives about 57.3 degrees, plus the offset.
                instance.transform.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
            }

            // Arc-length based angle step:
            // distanceBetweenObjects = sqrt((tightness * Δtheta)^2 + (radius * Δtheta)^2)
            // Approximate by using current radius in the denominator.
            float denom = Mathf.Sqrt(tightness * tightness + radius * radius);
            // Example with startRadius 0, tightness 1 and spacing 1: at r = 0 the step is 1 rad,
            // then at r = 1 it is 1/√2 ≈ 0.707 rad. The 0.1 rad step applies only when tightness
            // and radius are both zero.
            float deltaTheta = denom > 0f ? distanceBetweenObjects / denom : 0.1f;

            angle += deltaTheta;
            radius = startRadius + tightness * angle;
        }
    }
}
