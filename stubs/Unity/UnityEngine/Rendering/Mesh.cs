// Stand-in for Unity's UnityEngine.Mesh, MeshFilter and MeshRenderer (data holders; RecalculateBounds computes the box).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public int vertexCount => _vertices.Length;
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = value != null ? (int[])value.Clone() : new int[0]; RecalculateBounds(); } }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Color32[] colors32
        {
            get { var r = new Color32[_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = _colors[i]; return r; }
            set { _colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c); }
        }
        public Bounds bounds { get; set; }
        public bool isDynamic { get; private set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetTriangles(List<int> tris, int submesh) { if (submesh == 0) triangles = tris?.ToArray(); }
        public void SetTriangles(int[] tris, int submesh) { if (submesh == 0) triangles = tris; }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh != 0) return;
            var b = bounds;
            triangles = tris;
            if (!calculateBounds) bounds = b;
        }
        public int[] GetTriangles(int submesh) => submesh == 0 ? triangles : new int[0];
        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(_vertices); }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _triangles = new int[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        // Normals of each vertex: the normalized sum of the face normals of the triangles using it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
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
        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var m = mf != null ? mf.sharedMesh : null;
                return m == null ? new Bounds(transform.position, Vector3.zero) : BoundsOf(transform, m.bounds.min, m.bounds.max);
            }
        }
    }
}
