/*
 * Serializable settings for two meeting liquid types: whether each fluid is destroyed within
 * destroyRadius, and whether gas appears with the given radius, density, temperature and HDR
 * color.
 */
using System;
using UnityEngine;

[Serializable]
public class InteractionEvents
{
    public LiquidType liquidType1;
    public LiquidType liquidType2;
    public bool destroyFluid1 = true;
    public bool destroyFluid2 = true;
    public float destroyRadius = 0.5f;
    public bool generateGas = true;
    public float gasGenerationRadius = 0.2f;
    public float gasGenerationDensity = 0.7f;
    public float gasGenerationTemperature = 3f;
    [ColorUsage(true, true)] public Color gasColor = Color.white;
}
