// Stand-in for Unity's UnityEngine.LineRenderer (a data holder: keeps the points, widths and colors the game sets).
using System;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        AnimationCurve _widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Gradient _gradient = Gradient2(Color.white, Color.white);

        public int positionCount
        {
            get => points.Length;
            set { if (value < 0) value = 0; if (value != points.Length) Array.Resize(ref points, value); }
        }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
        // Unity keeps positionCount as it is and copies as many points as fit.
        public void SetPositions(Vector3[] positions) { if (positions == null) return; Array.Copy(positions, points, Math.Min(positions.Length, points.Length)); }

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve { get => _widthCurve; set => _widthCurve = value ?? AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        public float startWidth
        {
            get => _widthCurve.Evaluate(0f) * widthMultiplier;
            set => _widthCurve = AnimationCurve.Linear(0f, widthMultiplier == 0 ? 0 : value / widthMultiplier, 1f, _widthCurve.Evaluate(1f));
        }
        public float endWidth
        {
            get => _widthCurve.Evaluate(1f) * widthMultiplier;
            set => _widthCurve = AnimationCurve.Linear(0f, _widthCurve.Evaluate(0f), 1f, widthMultiplier == 0 ? 0 : value / widthMultiplier);
        }

        public Gradient colorGradient { get => _gradient; set => _gradient = value ?? Gradient2(Color.white, Color.white); }
        public Color startColor { get => _gradient.Evaluate(0f); set => _gradient = Gradient2(value, _gradient.Evaluate(1f)); }
        public Color endColor { get => _gradient.Evaluate(1f); set => _gradient = Gradient2(_gradient.Evaluate(0f), value); }

        static Gradient Gradient2(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        // Points the trail has laid down; Clear removes them.
        public int positionCount { get; private set; }
        /// <summary>
        /// Nothing in this stub adds trail points, so positionCount stays 0 whether or not emitting
        /// is set. In Unity, an emitting trail adds points as its transform moves.
        /// </summary>
        public void Clear() => positionCount = 0;
    }
}
