/*
 * Always succeeds, returning the serialized value as a boxed double.
 */
using System;
using UnityEngine;

[Serializable]
public class DoubleConstant : SmartValue
{
    public double value;

    public override bool TryResolve(object contextRoot, out object resolvedValue)
    {
        resolvedValue = value;
        return true;
    }
}
