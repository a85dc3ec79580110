/*
 * Resolves a dot-separated member path such as Stats.Buffs[0].Value against a context object by
 * reflection and returns the final value as a double. TryResolve turns memberPath into a list of
 * PathStep entries through TryBuildCache and keeps that list while the root's runtime type stays
 * the same. It then walks each step with GetMemberValue and TryIndex and hands the leaf value to
 * TryCoerceToDouble. A null along the way, a missing index or a value that cannot be converted
 * makes it return false with a null result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[Serializable]
public class DoubleLinked : SmartValue
{
    // examples:
    //   Health
    //   Stats.Health
    //   Stats.Buffs[0].Value
    public string memberPath;

    // runtime caches
    [NonSerialized] Type _cachedRootType;
    // root -> path resolution
    [NonSerialized] List<PathStep> _cachedSteps;

    /// <summary>
    /// Instance members of any visibility match, but static members never do, so a path cannot pass
    /// through a static field or property.
    /// </summary>
    const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// One path segment: the member name plus an optional element index, with the field or property
    /// handle found while building the cache.
    /// </summary>
    [Serializable]
    struct PathStep
    {
        public string memberName;
        public int index; // -1 if none
        [NonSerialized] public FieldInfo field;
        [NonSerialized] public PropertyInfo prop;

        /// <summary>
        /// Cached handles from the declared type are preferred. When neither was found, the name is
        /// looked up on obj's runtime type on every call, so members that exist only on a subtype
        /// can still be reached.
        /// </summary>
        public object GetMemberValue(object obj)
        {
            if (obj == null) return null;
            if (field != null) return field.GetValue(obj);     // explicit field
            if (prop  != null) return prop.GetValue(obj);     // explicit property
            // fallback resolution per instance
            var t = obj.GetType();
            var f = t.GetField(memberName, Flags);
            if (f != null) return f.GetValue(obj);
            var p = t.GetProperty(memberName, Flags);
            if (p != null) return p.GetValue(obj);
            return null;
        }
    }

    /// <summary>
    /// For Stats.Buffs[0].Value it reads Stats, then Buffs, takes element 0, reads Value and
    /// converts it.
    /// </summary>
    public override bool TryResolve(object contextRoot, out object resolvedValue)
    {
        resolvedValue = null;
        if (contextRoot == null) return false;
        if (string.IsNullOrWhiteSpace(memberPath)) return false;

        var rootType = contextRoot.GetType();

        // (Re)build cache if root type changed
        if (_cachedSteps == null || _cachedRootType != rootType)
        {
            if (!TryBuildCache(rootType, out _cachedSteps))
            {
                _cachedRootType = rootType;
                return false;
            }
            _cachedRootType = rootType;
        }

        object cur = contextRoot;

        for (int i = 0; i < _cachedSteps.Count; i++)
        {
            var step = _cachedSteps[i];

            cur = step.GetMemberValue(cur);
            // Boxed value types are never null, so only a null reference member or an unknown name
            // ends the walk here.
            if (cur == null) return false;

            // An index of -1 means the token had no usable bracket.
            if (step.index >= 0)
            {
                if (!TryIndex(cur, step.index, out cur))
                    return false;
            }
        }

        double d;
        if (!TryCoerceToDouble(cur, out d))
            return false;

        resolvedValue = d;
        return true;
    }

    // ---------------- cache building ----------------

    bool TryBuildCache(Type rootType, out List<PathStep> steps)
    {
        steps = null;

        // Empty segments, as in Stats..Health, are dropped, so that path acts like Stats.Health.
        // Whitespace-only segments survive the split and fail the trim check below.
        var path = memberPath.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (path.Length == 0) return false;

        steps = new List<PathStep>(path.Length);
        Type curType = rootType;

        foreach (var raw in path)
        {
            var token = raw.Trim();
            if (token.Length == 0) return false;

            string memberName;
            int index;
            ParseToken(token, out memberName, out index);

            // try field then property
            var f = curType.GetField(memberName, Flags);
            // When a field and a property share a name, the field wins.
            if (f != null)
            {
                steps.Add(new PathStep { memberName = memberName, index = index, field = f, prop = null });
                curType = f.FieldType;
            }
            else
            {
                var p = curType.GetProperty(memberName, Flags);
                if (p != null)
                {
                    steps.Add(new PathStep { memberName = memberName, index = index, field = null, prop = p });
                    curType = p.PropertyType;
                }
                else
                {
                    // unknown member name; fallback to per-instance reflection at runtime
                    steps.Add(new PathStep { memberName = memberName, index = index, field = null, prop = null });
                    // type unknown; cannot guarantee properties afterwards
                    curType = typeof(object);
                }
            }

            // if index present, element type may be the collection's element type
            if (index >= 0)
            {
                // For List<Buff>, the next segment is looked up on Buff. Any type not recognised
                // here becomes object, which pushes the next segment to per-instance lookup.
                curType = GetElementTypeOrObject(curType);
            }
        }

        return true;
    }

    /// <summary>
    /// Buffs[2] splits into Buffs and 2. With no closing bracket, the whole token stays the name.
    /// Buffs[x] cuts the name to Buffs but leaves the index at -1, so no indexing happens. Only the
    /// first bracket pair is read, and [-1] acts like no index.
    /// </summary>
    static void ParseToken(string token, out string memberName, out int index)
    {
        index = -1;
        memberName = token;

        int lb = token.IndexOf('[');
        if (lb < 0) return;

        int rb = token.IndexOf(']', lb + 1);
        if (rb < 0) return;

        memberName = token.Substring(0, lb).Trim();
        int idx;
        if (int.TryParse(token.Substring(lb + 1, rb - lb - 1).Trim(),
                         NumberStyles.Integer, CultureInfo.InvariantCulture, out idx))
        {
            index = idx;
        }
    }

    // index support: arrays, IList
    static bool TryIndex(object listLike, int index, out object element)
    {
        element = null;
        if (index < 0) return false;

        // arrays
        var arr = listLike as Array;
        if (arr != null)
        {
            if (index >= arr.Length) return false;
            element = arr.GetValue(index);
            // A null element counts as failure, the same as an out-of-range index.
            return element != null;
        }

        // IList
        var list = listLike as IList;
        if (list != null)
        {
            if (index >= list.Count) return false;
            element = list[index];
            return element != null;
        }

        // Other collections, such as dictionaries or plain enumerables, cannot be indexed here.
        return false;
    }

    static Type GetElementTypeOrObject(Type collectionType)
    {
        if (collectionType.IsArray)
            return collectionType.GetElementType() ?? typeof(object);

        if (collectionType.IsGenericType)
        {
            var def = collectionType.GetGenericTypeDefinition();
            // These definitions map to their single type argument. Anything else, including
            // non-generic IList, falls back to object.
            if (def == typeof(List<>) || def == typeof(IList<>) || def == typeof(IEnumerable<>))
                return collectionType.GetGenericArguments()[0];
        }

        if (typeof(IList).IsAssignableFrom(collectionType)) // non-generic IList
            return typeof(object);

        return typeof(object);
    }

    // ---------------- coercion to double ----------------

    static bool TryCoerceToDouble(object obj, out double value)
    {
        // The checks run in order: exact numeric types and bool first, then parameterless
        // GetDouble, GetFloat and GetInt methods, then IConvertible.
        value = 0.0;
        if (obj == null) return false;

        // direct numeric types
        switch (obj)
        {
            case double d: value = d; return true;
            case float f:  value = f; return true;
            case int i:    value = i; return true;
            case long l:   value = l; return true;
            case short s:  value = s; return true;
            case byte b:   value = b; return true;
            case uint ui:  value = ui; return true;
            // A ulong above 2^53 loses precision when stored as a double.
            case ulong ul: value = ul; return true;
            // true becomes 1.0 and false becomes 0.0.
            case bool bo:  value = bo ? 1.0 : 0.0; return true;
        }

        // wrappers exposing GetDouble/GetFloat/GetInt
        var t = obj.GetType();

        // Try any GetDouble()
        var m = t.GetMethod("GetDouble", Flags, null, Type.EmptyTypes, null);
        // The return type is checked before invoking, so a GetDouble with another return type is
        // skipped rather than called.
        if (m != null && (m.ReturnType == typeof(double) || m.ReturnType == typeof(float)))
        {
            object v = m.Invoke(obj, null);
            if (v is double vd) { value = vd; return true; }
            if (v is float vf) { value = vf; return true; }
        }

        // Try any GetFloat()
        var mf = t.GetMethod("GetFloat", Flags, null, Type.EmptyTypes, null);
        if (mf != null && (mf.ReturnType == typeof(float) || mf.ReturnType == typeof(double)))
        {
            object v = mf.Invoke(obj, null);
            if (v is float vfltA) { value = vfltA; return true; }
            if (v is double vdblB) { value = vdblB; return true; }
        }

        // Try any GetInt()
        var mi = t.GetMethod("GetInt", Flags, null, Type.EmptyTypes, null);
        if (mi != null && (mi.ReturnType == typeof(int) || mi.ReturnType == typeof(float) || mi.ReturnType == typeof(double)))
        {
            object v = mi.Invoke(obj, null);
            if (v is int vintC) { value = vintC; return true; }
            if (v is float vfltD) { value = vfltD; return true; }
            if (v is double vdblE) { value = vdblE; return true; }
        }

        // IConvertible fallback
        if (obj is IConvertible ic)
        {
            // This covers decimal, sbyte, ushort and strings. A string such as "3.5" parses with
            // the invariant culture, while "abc" or a char throws, the exception is swallowed, and
            // the method returns false.
            try
            {
                value = ic.ToDouble(CultureInfo.InvariantCulture);
                return true;
            }
            catch { }
        }

        return false;
    }
}
