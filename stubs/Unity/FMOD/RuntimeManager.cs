// Stand-in for the FMOD for Unity plugin's FMODUnity.RuntimeManager and RuntimeUtils: creates event instances
// that keep their state (no sound is made).
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        // The instances created since the last Player.Reset, with their events (newest last, at most 256 kept).
        public static readonly List<(EventReference ev, EventInstance instance)> Instances = new();

        static RuntimeManager() => UnityEngine.StandIn.Player.Resetting += Instances.Clear;

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            if (eventReference.IsNull)
            {
                UnityEngine.Debug.LogWarning("[FMOD] CreateInstance: event reference is null");
                return new EventInstance();
            }
            var instance = new EventInstance(new EventInstance.State { ev = eventReference });
            Instances.Add((eventReference, instance));
            if (Instances.Count > 256) Instances.RemoveAt(0);
            return instance;
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody2D rigidBody2D = null)
        {
            if (!instance.isValid()) return;
            instance.state.attachedTo = transform;
            instance.state.attachedBody = rigidBody2D;
        }

        // A path names the same event each time: its id is derived from the path's bytes.
        public static GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path)) return default;
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path)));
        }
    }

    public static class RuntimeUtils
    {
        internal static VECTOR ToFMODVector(this Vector3 v) => new VECTOR { x = v.x, y = v.y, z = v.z };

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 position) => new ATTRIBUTES_3D
        {
            position = position.ToFMODVector(), forward = Vector3.forward.ToFMODVector(), up = Vector3.up.ToFMODVector()
        };

        public static ATTRIBUTES_3D To3DAttributes(this Transform transform) => new ATTRIBUTES_3D
        {
            position = transform.position.ToFMODVector(), forward = transform.forward.ToFMODVector(), up = transform.up.ToFMODVector()
        };

        internal static ATTRIBUTES_3D To3DAttributes(Transform transform, Rigidbody2D rigidbody)
        {
            var a = To3DAttributes(transform);
            if (rigidbody != null) a.velocity = ((Vector3)rigidbody.linearVelocity).ToFMODVector();
            return a;
        }
    }
}
