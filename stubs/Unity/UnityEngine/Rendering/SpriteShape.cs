// Stand-in for Unity's UnityEngine.U2D sprite shapes (a spline of control points with tangents; data holders).
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class Spline
    {
        class Point { public Vector3 position, leftTangent, rightTangent; }
        readonly List<Point> points = new();

        public int GetPointCount() => points.Count;
        /// <summary>
        /// Any position is accepted, while Unity's spline throws when the point is too close to a
        /// neighbor.
        /// </summary>
        public void InsertPointAt(int index, Vector3 point) => points.Insert(index, new Point { position = point });
        public Vector3 GetPosition(int index) => points[index].position;
        public Vector3 GetLeftTangent(int index) => points[index].leftTangent;
        public Vector3 GetRightTangent(int index) => points[index].rightTangent;
    }

    public class SpriteShapeController : MonoBehaviour
    {
        Spline _spline = new Spline();
        public Spline spline => _spline;
    }

    public class SpriteShapeRenderer : Renderer
    {
    }
}
