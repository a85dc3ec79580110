// Stand-in for Unity's UnityEngine.MaterialPropertyBlock (a data holder of per-renderer property overrides).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> props = new();
        internal void CopyFrom(MaterialPropertyBlock other) { props.Clear(); if (other != null) foreach (var kv in other.props) props[kv.Key] = kv.Value; }

        public void SetFloat(int id, float value) => props[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => props[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => props[id] = value;
        public Vector4 GetVector(int id) => props.TryGetValue(id, out var v) && v is Vector4 w ? w : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture value) => props[id] = value;
    }
}
