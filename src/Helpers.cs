using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Small shared helpers: angles and directions, number formatting, remapping, list shuffling, weighted picks,
/// rich-text colour tags and deep copies of serializable data.
/// </summary>
public static class Helpers
{
    /// <summary>
    /// Unit vector at the given angle, counter-clockwise from +X: 0 gives (1, 0), 90 gives (0, 1).
    /// </summary>
    public static Vector2 AngleDegToVector2(float angleDeg)
    {
        float rad = angleDeg * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
    }

    /// <summary>
    /// Rotation about Z by the given angle.
    /// </summary>
    public static Quaternion AngleDegToRotation(float angleDeg)
    {
        return Quaternion.Euler(0f, 0f, angleDeg);
    }

    /// <summary>
    /// Angle of the vector in degrees, counter-clockwise from +X, in (-180, 180].
    /// </summary>
    public static float Vector2ToAngle(Vector2 v)
    {
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Rotation about Z that turns +X toward the vector.
    /// </summary>
    public static Quaternion Vector2ToRotation(Vector2 v)
    {
        return AngleDegToRotation(Vector2ToAngle(v));
    }

    static readonly string[] suffixes = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc" };

    /// <summary>
    /// Short number text: below 1000 the value is shown rounded to a whole number (1.6 gives "2"),
    /// above it with up to one decimal and a suffix per thousand: 1500 gives "1.5K", 2000000 gives
    /// "2M". Past the last suffix it falls back to scientific notation.
    /// </summary>
    public static string FormatWithSuffix(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return value.ToString();
        string sign = value < 0 ? "-" : "";
        double abs = Math.Abs(value);
        if (abs < 1000d) return sign + abs.ToString("0", CultureInfo.InvariantCulture);

        int tier = 0;
        while (abs >= 1000d && tier < suffixes.Length - 1)
        {
            abs /= 1000d;
            tier++;
        }
        if (abs >= 1000d) return sign + Math.Abs(value).ToString("0.##E+0", CultureInfo.InvariantCulture);
        // Truncated rather than rounded, so 999999 shows "999.9K" and never "1000K".
        abs = Math.Floor(abs * 10d) / 10d;
        return sign + abs.ToString("0.#", CultureInfo.InvariantCulture) + suffixes[tier];
    }

    /// <summary>
    /// Maps value from [inMin, inMax] to [outMin, outMax], clamping outside the input range.
    /// </summary>
    public static float RemapClamped(float value, float inMin, float inMax, float outMin, float outMax)
    {
        if (Mathf.Approximately(inMin, inMax)) return value < inMin ? outMin : outMax;
        float t = Mathf.Clamp01((value - inMin) / (inMax - inMin));
        return Mathf.Lerp(outMin, outMax, t);
    }

    /// <summary>
    /// Shuffles the list in place (Fisher-Yates, with Unity's Random).
    /// </summary>
    public static void Shuffle<T>(IList<T> list)
    {
        if (list == null) return;
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }

    /// <summary>
    /// An index picked with chance weight / total weight (a negative weight counts as 0); -1 when the total is 0.
    /// </summary>
    public static int PickWeightedIndex<T>(IList<T> items, Func<T, float> weight)
    {
        float total = 0f;
        foreach (T item in items) total += Mathf.Max(0f, weight(item));
        if (total <= 0f) return -1;
        float roll = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < items.Count; i++)
        {
            roll -= Mathf.Max(0f, weight(items[i]));
            if (roll < 0f) return i;
        }
        return items.Count - 1;
    }

    /// <summary>
    /// Opening rich-text colour tag for the colour, e.g. "&lt;color=#FF0000FF&gt;".
    /// </summary>
    public static string ColorTag(Color color)
    {
        Color32 c = color;
        return $"<color=#{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}>";
    }

    /// <summary>
    /// Copies a serializable object and everything it owns, the way Unity's serializer would:
    /// nested plain objects, lists and arrays are copied, while references to Unity objects
    /// (assets, components) stay shared.
    /// </summary>
    public static T DeepClone<T>(T source)
    {
        return (T)CloneValue(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
    }

    static object CloneValue(object value, Dictionary<object, object> copies)
    {
        if (value == null) return null;
        Type type = value.GetType();
        if (type.IsPrimitive || type.IsEnum || value is string || value is UnityEngine.Object || value is Delegate || value is Type)
            return value;
        if (copies.TryGetValue(value, out object done)) return done;

        if (value is Array array)
        {
            Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
            copies[value] = copy;
            for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), copies), i);
            return copy;
        }

        if (value is IList list && type.IsGenericType)
        {
            IList copy = (IList)Activator.CreateInstance(type);
            copies[value] = copy;
            foreach (object item in list) copy.Add(CloneValue(item, copies));
            return copy;
        }

        object clone = type.IsValueType ? value : RuntimeHelpers.GetUninitializedObject(type);
        if (!type.IsValueType) copies[value] = clone;
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(clone, CloneValue(f.GetValue(value), copies));
        }
        return clone;
    }
}
