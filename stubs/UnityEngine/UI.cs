// Stand-in for Unity's canvas UI (Canvas, CanvasGroup, CanvasRenderer, RectTransform, RectTransformUtility, and
// UnityEngine.UI's Graphic/Image). RectTransform computes its rect and anchored position from anchors, pivot and size;
// nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>
    /// In this stub willRenderCanvases fires only when RaiseWillRender is called, whereas Unity
    /// raises it itself before canvases render.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotValue = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => min; set { var a = anchoredPosition; min = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => max; set { var a = anchoredPosition; max = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var s = size + Vector2.Scale(ParentSize, max - min);
                return new Rect(-pivotValue.x * s.x, -pivotValue.y * s.y, s.x, s.y);
            }
        }
        // The pivot's place relative to the anchors' reference point in the parent rect.
        Vector2 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                var pr = p.rect;
                return new Vector2(pr.x + pr.width * Mathf.LerpUnclamped(min.x, max.x, pivotValue.x), pr.y + pr.height * Mathf.LerpUnclamped(min.y, max.y, pivotValue.y));
            }
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { var r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }
        /// <summary>
        /// A null or too-short array returns silently here, whereas Unity logs an error.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            if (corners == null || corners.Length < 4) return;
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // A null camera means a screen-space overlay canvas, whose world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 origin, direction;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, -1000f); direction = Vector3.forward; }
            else
            {
                origin = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
                direction = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.farClipPlane)) - origin;
            }
            var normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denom) < 1e-8f) return false;
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            localPoint = rect.InverseTransformPoint(origin + direction * t);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Graphic here is empty, without Unity's members such as color, material or raycastTarget;
    /// Image likewise has no sprite.
    /// </summary>
    public abstract class Graphic : EventSystems.UIBehaviour { }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }
}
