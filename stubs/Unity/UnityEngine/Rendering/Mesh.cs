// Stand-in for Unity's UnityEngine.Mesh, MeshFilter and MeshRenderer (data holders; RecalculateBounds computes the box).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        /// <summary>
        /// Triangle indices are not checked against the vertex count here, unlike Unity, which
        /// rejects indices past the last vertex with an error.
        /// </summary>
        public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = value != null ? (int[])value.Clone() : new int[0]; RecalculateBounds(); } }
        public Color32[] colors32
        {
            get { var r = new Color32[_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = _colors[i]; return r; }
            set { _colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c); }
        }
        public Bounds bounds { get; set; }
        public bool isDynamic { get; private set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped silently, while Unity keeps UV
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        /// <summary>
        /// A submesh other than 0 is ignored here, while Unity sets that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh) { if (submesh == 0) triangles = tris?.ToArray(); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh != 0) return;
            var b = bounds;
            triangles = tris;
            if (!calculateBounds) bounds = b;
        }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _triangles = new int[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }


        public void MarkDynamic() => isDynamic = true;
    }

    public class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        // Reading 'mesh' gives this filter its own mesh, made empty when none is set.
        public Mesh mesh
        {
            get { if (_mesh == null) _mesh = new Mesh { name = (gameObject != null ? gameObject.name : "") + " Instance" }; return _mesh; }
            set => _mesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
