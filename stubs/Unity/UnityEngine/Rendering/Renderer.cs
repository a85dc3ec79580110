// Stand-in for Unity's UnityEngine.Renderer (a data holder: keeps materials, sorting and property blocks set on it).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        // Per-object state that a copy made by Instantiate starts without (as in Unity): the property
        // block and the materials this renderer made for itself.
        readonly Own own = new();
        sealed class Own { public readonly MaterialPropertyBlock block = new(); public readonly HashSet<Material> made = new(); }

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // World-space box of what is drawn; each renderer computes its own.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }

        // The renderer's own copy of its material, made on first use (as Unity does).
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set { sharedMaterial = value; if (value != null) own.made.Add(value); }
        }

        void Instance(int i)
        {
            if (i >= shared.Length || shared[i] == null || own.made.Contains(shared[i])) return;
            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            own.made.Add(shared[i]);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties?.CopyFrom(own.block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => own.block.CopyFrom(properties);

        internal static Bounds BoundsOf(Transform t, Vector3 min, Vector3 max)
        {
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
