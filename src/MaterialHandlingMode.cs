/*
 * Lists four material handling options whose implicit values run from 0 to 3 in declaration order.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Events;
using Febucci.UI;
using TMPro;

public enum MaterialHandlingMode
{
    PropertyBlock,
    MaterialCopy,
    FontMaterial,
    SharedMaterial
}
