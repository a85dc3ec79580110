// Stand-in for Unity's UnityEngine.RectTransform (a Transform with anchors, pivot and size; rect and corners computed).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        /// <summary>
        /// Anchors and pivot stay at the centre in this stub, with no public setters, unlike Unity,
        /// where anchorMin, anchorMax and pivot are settable properties.
        /// </summary>
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        Vector2 ParentMin => parent is RectTransform p ? p.rect.min : Vector2.zero;

        // Where anchoredPosition is measured from, in the parent's local space.
        Vector2 AnchorReference
        {
            get
            {
                var a = new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
                return ParentMin + Vector2.Scale(ParentSize, a);
            }
        }

        public Vector2 anchoredPosition
        {
            get { var lp = localPosition; return new Vector2(lp.x, lp.y) - AnchorReference; }
            set { var r = AnchorReference + value; localPosition = new Vector3(r.x, r.y, localPosition.z); }
        }

        // Size: the anchors' share of the parent plus sizeDelta; placed so the pivot is at the origin.
        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(ParentSize, _anchorMax - _anchorMin) + sizeDelta;
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }


        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = sizeDelta;
            sd[i] = size - ParentSize[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = sd;
        }

        // World corners: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        // Where the screen point's view ray meets the rect's plane (overlay canvases: screen pixels are world units).
        static bool ScreenToPlane(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 world)
        {
            if (cam == null) { world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            Vector3 origin = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
            Vector3 dir = cam.orthographic ? cam.transform.forward : (origin - cam.transform.position).normalized;
            Vector3 n = rect.rotation * Vector3.forward;
            float denom = Vector3.Dot(n, dir);
            if (Mathf.Abs(denom) < 1e-6f) { world = default; return false; }
            float t = Vector3.Dot(n, rect.position - origin) / denom;
            world = origin + dir * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            if (rect == null || !ScreenToPlane(rect, screenPoint, cam, out var w)) return false;
            var l = rect.InverseTransformPoint(w);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = default;
            return rect != null && ScreenToPlane(rect, screenPoint, cam, out worldPoint);
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);

    }
}
