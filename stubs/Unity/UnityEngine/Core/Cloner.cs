// Part of the Unity stand-in (no Unity API): Instantiate's copy, field by field as Unity's serializer copies them,
// with references inside the copied hierarchy pointed at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Type[] bookkeeping = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(GameObject), typeof(ScriptableObject) };

        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? at)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = New(original.GetType());
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                (copy as ScriptableObject)?.Send("Awake");
                (copy as ScriptableObject)?.Send("OnEnable");
                return copy;
            }

            var map = new Dictionary<object, object>();
            GameObject root = Shell(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            if (at.HasValue)
            {
                root.transform.SetParent(parent, false);
                root.transform.position = at.Value.pos;
                root.transform.rotation = at.Value.rot;
            }
            else if (parent != null) root.transform.SetParent(parent, worldSpace);
            root.SetActive(source.activeSelf);
            return (Object)map[original];
        }

        /// <summary>Builds the inactive copy of the hierarchy: objects, transforms and empty components.</summary>
        static GameObject Shell(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(false);
            if (source.transform.GetType() != typeof(Transform)) copy.AttachTransform((Transform)Activator.CreateInstance(source.transform.GetType()));
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)New(c.GetType());
                nc.owner = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.transform)
            {
                GameObject cc = Shell(child.gameObject, map);
                cc.transform.SetParent(copy.transform, false);
                cc.SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        static Object New(Type type) => FillDefaults((Object)Construct(type));

        /// <summary>A new object from its parameterless constructor, or an uninitialized one when it has none.</summary>
        static object Construct(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        static bool StandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        static bool Serialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
               && (f.IsPublic || f.GetCustomAttributes().Any(a => a.GetType().Name == "SerializeField" || a.GetType().Name == "SerializeReference"));

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0)
        {
            if (from is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
            if (from is Transform t)
            {
                var tt = (Transform)to;
                tt.localPosition = t.localPosition;
                tt.localRotation = t.localRotation;
                tt.localScale = t.localScale;
            }
            for (Type type = from.GetType(); type != null && !bookkeeping.Contains(type) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(Fields))
                {
                    if (StandIn(type) ? typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsInitOnly && !f.FieldType.IsValueType && !IsCollection(f.FieldType) : !Serialized(f)) continue;
                    if (type == typeof(Transform)) continue;
                    object value = Copy(f.GetValue(from), map, depth, ByReference(f));
                    if (f.IsInitOnly && !f.FieldType.IsValueType && value is IList list && f.GetValue(to) is IList target)
                    {
                        target.Clear();
                        foreach (var v in list) target.Add(v);
                    }
                    else f.SetValue(to, value);
                }
        }

        static bool IsCollection(Type t) => t.IsArray || typeof(IList).IsAssignableFrom(t) || typeof(IDictionary).IsAssignableFrom(t);

        /// <summary>A [SerializeReference] field's objects are the copy's own, whatever their class's attributes.</summary>
        static bool ByReference(FieldInfo f) => f.IsDefined(typeof(SerializeReference), false);

        static object Copy(object value, Dictionary<object, object> map, int depth, bool byReference = false)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Copy(a.GetValue(i), map, depth, byReference), i);
                    return arr;
                // A dictionary in a serialized field is copied entry by entry here, whereas
                // Unity's serializer does not serialize dictionaries, so Unity's clone keeps the
                // value its own field initializer gives.
                case IDictionary d:
                    var dict = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in d) dict[e.Key] = Copy(e.Value, map, depth, byReference);
                    return dict;
                case IList l when value.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var v in l) list.Add(Copy(v, map, depth, byReference));
                    return list;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 8 || !byReference && !type.IsDefined(typeof(SerializableAttribute), false) && !StandIn(type) || typeof(Delegate).IsAssignableFrom(type)) return value;
            if (type.IsValueType && !type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType)) return value;
            object copy = type.IsValueType ? RuntimeHelpers.GetUninitializedObject(type) : Construct(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if ((StandIn(t) || Serialized(f) || type.IsValueType) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1, ByReference(f)));
            return copy;
        }

        /// <summary>
        /// What Unity's serializer gives a new component or asset: serialized strings, lists, arrays and serializable
        /// classes are never null.
        /// </summary>
        internal static T FillDefaults<T>(T obj, int depth = 0)
        {
            if (obj == null || depth > 6) return obj;
            for (Type t = obj.GetType(); t != null && !StandIn(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (Serialized(f) && f.GetValue(obj) == null && DefaultFor(f.FieldType, depth) is object value) f.SetValue(obj, value);
            return obj;
        }

        static object DefaultFor(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (!type.IsClass || type.IsAbstract || typeof(Object).IsAssignableFrom(type) || type.Assembly == typeof(object).Assembly
                || !(type.IsDefined(typeof(SerializableAttribute), false) || StandIn(type) && type.IsPublic)) return null;
            var ctor = type.GetConstructor(Type.EmptyTypes);
            return ctor == null ? null : FillDefaults(ctor.Invoke(null), depth + 1);
        }
    }
}
