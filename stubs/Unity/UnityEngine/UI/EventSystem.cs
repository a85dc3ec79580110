// Stand-in for Unity's UnityEngine.EventSystems (EventSystem with a raycast over UI graphics and its input module's
// press and click of Buttons, pointer event data).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        protected readonly EventSystem eventSystem;
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        // The one set, else the first live EventSystem.
        public static EventSystem current
        {
            get => _current != null && _current.isActiveAndEnabled ? _current : (_current = FindFirstObjectByType<EventSystem>());
            set => _current = value;
        }

        Button pressed;

        // The input module's work in the EventSystem's Update (from the frame loop): a press of the left button goes to
        // the first active Button at or above the top-most hit; a release over that same Button clicks it if it is
        // interactable.
        internal void ProcessPointer()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            if (Input.GetMouseButtonDown(0)) pressed = ClickHandler(data);
            if (!Input.GetMouseButtonUp(0)) return;
            Button released = ClickHandler(data);
            if (released != null && released == pressed && released.IsInteractable()) released.onClick.Invoke();
            pressed = null;
        }

        Button ClickHandler(PointerEventData data)
        {
            var hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            return hits.Count > 0 ? hits[0].gameObject.GetComponentsInParent<Button>().FirstOrDefault(b => b.isActiveAndEnabled) : null;
        }

        // Every raycast-target graphic under a canvas whose rect holds the pointer, top-most first
        // (higher canvas sorting order, then deeper in the hierarchy, then later sibling).
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(Graphic g, Canvas c, Camera cam, Vector3 w)>();
            foreach (var g in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (g == null || !g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                var canvas = g.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled) continue;
                var cam = canvas.EventCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!CanvasGroup.Allows(g.transform, cg => cg.blocksRaycasts)) continue;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(g.rectTransform, eventData.position, cam, out var w);
                hits.Add((g, canvas, cam, w));
            }
            hits.Sort((a, b) =>
            {
                int s = b.c.sortingOrder.CompareTo(a.c.sortingOrder);
                if (s != 0) return s;
                s = b.g.depth.CompareTo(a.g.depth);
                return s != 0 ? s : b.g.transform.GetSiblingIndex().CompareTo(a.g.transform.GetSiblingIndex());
            });
            for (int i = 0; i < hits.Count; i++)
            {
                raycastResults.Add(new RaycastResult
                {
                    gameObject = hits[i].g.gameObject, index = i, depth = hits[i].g.depth,
                    sortingOrder = hits[i].c.sortingOrder,
                    worldPosition = hits[i].w, screenPosition = eventData.position,
                    distance = hits[i].cam == null ? 0f : Vector3.Distance(hits[i].cam.transform.position, hits[i].w),
                });
            }
        }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }
}

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position = 0, Ignore = 1 }
}
