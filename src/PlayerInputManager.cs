using System;
using UnityEngine;

/// <summary>
/// Reads the pointer once a frame. The left button (or Space) is fire: it launches balls from the aim state. The
/// right button is weapon fire: it drives the weapon items while balls are in play. The pointer is also given in
/// world space through the main camera.
/// </summary>
public class PlayerInputManager : MonoBehaviour
{
    public static Action anyFireDownAction;
    public static Action weaponFireDownAction;
    public static Action weaponFireUpAction;

    [Tooltip("Camera that turns the pointer into world space; the main camera when empty.")]
    public Camera inputCamera;

    [Header("Read each frame")]
    public Vector2 mousePosWorldSpace;
    public bool fireDown;
    public bool weaponFireDown;
    public bool weaponFireUp;

    private void Update()
    {
        Camera cam = inputCamera != null ? inputCamera : Camera.main;
        if (cam != null)
            mousePosWorldSpace = cam.ScreenToWorldPoint(Input.mousePosition);

        fireDown = Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space);
        weaponFireDown = Input.GetMouseButtonDown(1);
        weaponFireUp = Input.GetMouseButtonUp(1);

        if (fireDown || weaponFireDown) anyFireDownAction?.Invoke();
        if (weaponFireDown) weaponFireDownAction?.Invoke();
        if (weaponFireUp) weaponFireUpAction?.Invoke();
    }
}
