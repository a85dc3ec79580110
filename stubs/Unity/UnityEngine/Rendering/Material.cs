// Stand-in for Unity's UnityEngine.Material (a data holder: keeps the shader, properties and keywords set on it).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly Dictionary<int, object> props = new();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader; name = source.name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }

        // The main tint; white until set, as the usual sprite and UI shaders default it.
        public Color color { get => HasProperty(ColorId) ? GetColor(ColorId) : Color.white; set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        /// <summary>
        /// HasProperty is true here only for ids set on this material or copied from its source
        /// material, so a property never set reads false. Unity instead asks the shader whether it
        /// declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        T Get<T>(int id, T fallback) => props.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(int id, float value) => props[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => props.TryGetValue(id, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetColor(int id, Color value) => props[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => props.TryGetValue(id, out var v) ? v switch { Color c => c, Vector4 w => new Color(w.x, w.y, w.z, w.w), _ => default } : default;

        public void SetVector(int id, Vector4 value) => props[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => props.TryGetValue(id, out var v) ? v switch { Vector4 w => w, Color c => new Vector4(c.r, c.g, c.b, c.a), _ => default } : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetTexture(int id, Texture value) => props[id] = value;
        public Texture GetTexture(int id) => Get<Texture>(id, null);

        // Offset and scale live in the texture's "_ST" vector (scale xy, offset zw), as shaders read them.
        int ST(int id) => Shader.PropertyToID(Shader.IDToName(id) + "_ST");
        Vector4 GetST(int id) => props.TryGetValue(ST(id), out var v) && v is Vector4 w ? w : new Vector4(1f, 1f, 0f, 0f);
        public void SetTextureOffset(int id, Vector2 offset) { var st = GetST(id); props[ST(id)] = new Vector4(st.x, st.y, offset.x, offset.y); }
        public void SetTextureScale(int id, Vector2 scale) { var st = GetST(id); props[ST(id)] = new Vector4(scale.x, scale.y, st.z, st.w); }
        public Vector2 GetTextureOffset(int id) { var st = GetST(id); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) { var st = GetST(id); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

    }
}
