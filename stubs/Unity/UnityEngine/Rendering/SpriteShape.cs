// Stand-in for Unity's UnityEngine.U2D sprite shapes (a spline of control points with tangents; data holders).
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class Spline
    {
        class Point { public Vector3 position, leftTangent, rightTangent; }
        readonly List<Point> points = new();

        public int GetPointCount() => points.Count;
        public void Clear() => points.Clear();
        public void InsertPointAt(int index, Vector3 point) => points.Insert(index, new Point { position = point });
        public Vector3 GetPosition(int index) => points[index].position;
        public void SetPosition(int index, Vector3 point) => points[index].position = point;
        public Vector3 GetLeftTangent(int index) => points[index].leftTangent;
        public void SetLeftTangent(int index, Vector3 tangent) => points[index].leftTangent = tangent;
        public Vector3 GetRightTangent(int index) => points[index].rightTangent;
        public void SetRightTangent(int index, Vector3 tangent) => points[index].rightTangent = tangent;
    }

    public class SpriteShapeController : MonoBehaviour
    {
        Spline _spline = new Spline();
        public Spline spline => _spline;
    }

    public class SpriteShapeRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;

        // Box of the controller's spline points in world space.
        public override Bounds bounds
        {
            get
            {
                var ctl = GetComponent<SpriteShapeController>();
                if (ctl == null || ctl.spline.GetPointCount() == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(ctl.spline.GetPosition(0)), Vector3.zero);
                for (int i = 1; i < ctl.spline.GetPointCount(); i++) b.Encapsulate(transform.TransformPoint(ctl.spline.GetPosition(i)));
                return b;
            }
        }
    }
}
