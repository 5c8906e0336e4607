// Stand-in for the Unity engine's UI: RectTransform (real anchor/pivot/size math on top of the
// Transform), RectTransformUtility, Canvas (a screen-space root canvas is laid over the screen or
// in front of its camera, as the engine drives it), CanvasGroup, and the UI graphics as plain data.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f);
        Vector2 anchorMaxV = new Vector2(0.5f, 0.5f);
        Vector2 pivotV = new Vector2(0.5f, 0.5f);
        Vector2 sizeDeltaV = new Vector2(100f, 100f);

        // The parent's rect in the parent's space; a plain Transform parent counts as a point at its origin.
        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // Where anchoredPosition is measured from: the point between the anchors picked by the pivot.
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(
                    p.xMin + p.width * (anchorMinV.x + (anchorMaxV.x - anchorMinV.x) * pivotV.x),
                    p.yMin + p.height * (anchorMinV.y + (anchorMaxV.y - anchorMinV.y) * pivotV.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 r = AnchorReference;
                return new Vector2(lpos.x - r.x, lpos.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference;
                lpos = new Vector3(r.x + value.x, r.y + value.y, lpos.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, lpos.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y);
                lpos = new Vector3(lpos.x, lpos.y, value.z);
            }
        }

        public Vector2 anchorMin { get => anchorMinV; set => Keep(() => anchorMinV = value); }
        public Vector2 anchorMax { get => anchorMaxV; set => Keep(() => anchorMaxV = value); }
        public Vector2 pivot { get => pivotV; set => Keep(() => pivotV = value); }
        public Vector2 sizeDelta { get => sizeDeltaV; set => Keep(() => sizeDeltaV = value); }

        // The lower left corner relative to the lower left anchor.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDeltaV, pivotV);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta = sizeDeltaV - offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivotV);
            }
        }

        // The upper right corner relative to the upper right anchor.
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDeltaV, Vector2.one - pivotV);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta = sizeDeltaV + offset;
                anchoredPosition += Vector2.Scale(offset, pivotV);
            }
        }

        // The rectangle in this transform's own space, the pivot at the origin.
        public Rect rect
        {
            get
            {
                Canvas.Drive(this);
                Rect p = ParentRect;
                var size = new Vector2(
                    p.width * (anchorMaxV.x - anchorMinV.x) + sizeDeltaV.x,
                    p.height * (anchorMaxV.y - anchorMinV.y) + sizeDeltaV.y);
                return new Rect(-pivotV.x * size.x, -pivotV.y * size.y, size.x, size.y);
            }
        }

        // A canvas drives its root rect: no anchors, centred pivot, the given size.
        internal void SetDriven(Vector2 size)
        {
            var half = new Vector2(0.5f, 0.5f);
            if (anchorMinV == Vector2.zero && anchorMaxV == Vector2.zero && pivotV == half && sizeDeltaV == size) return;
            Keep(() =>
            {
                anchorMinV = anchorMaxV = Vector2.zero;
                pivotV = half;
                sizeDeltaV = size;
            });
        }

        // A layout change keeps this transform's and its children's anchored positions, as in the engine.
        void Keep(System.Action change)
        {
            var kids = new List<KeyValuePair<RectTransform, Vector2>>();
            foreach (Transform c in children)
                if (c is RectTransform rc) kids.Add(new KeyValuePair<RectTransform, Vector2>(rc, rc.anchoredPosition));
            Vector2 mine = anchoredPosition;
            change();
            anchoredPosition = mine;
            foreach (var kv in kids) kv.Key.anchoredPosition = kv.Value;
        }

        // Bottom left, top left, top right, bottom right, in this transform's space.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        // The same corners in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Canvas.DriveRoot(this);
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        // Where a screen point lands on the rect's plane, in the rect's space. A null camera means
        // an overlay canvas, where screen and world coordinates coincide.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Canvas.DriveRoot(rect);
            Vector3 origin, dir;
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                dir = Vector3.forward;
            }
            else
            {
                Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
                origin = ray.origin;
                dir = ray.direction;
            }
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            if (t < 0f) return false;
            Vector3 local = rect.InverseTransformPoint(origin + dir * t);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public float scaleFactor = 1f;

        // The topmost canvas above (or at) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;

        // Lays out the root canvas of a rect transform, as the engine does before it is used.
        internal static void DriveRoot(Transform t)
        {
            Transform top = null;
            for (; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) top = t;
            if (top != null) Drive((RectTransform)top);
        }

        // A root screen-space canvas covers the screen: over it (overlay, screen pixels are world
        // units) or facing its camera at planeDistance, scaled to fill the view.
        internal static void Drive(RectTransform rt)
        {
            var c = rt.gameObject.GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) return;
            Camera cam = c.renderMode == RenderMode.ScreenSpaceCamera ? c.worldCamera : null;
            Rect screen = cam != null ? cam.pixelRect : new Rect(0f, 0f, Screen.width, Screen.height);
            float scale = c.scaleFactor > 0f ? c.scaleFactor : 1f;
            var size = new Vector2(screen.width / scale, screen.height / scale);
            // Set on the fields, so driving doesn't re-enter the layout code.
            rt.SetDriven(size);
            if (cam == null)
            {
                rt.position = new Vector3(screen.x + screen.width * 0.5f, screen.y + screen.height * 0.5f, 0f);
                rt.rotation = Quaternion.identity;
                rt.localScale = new Vector3(scale, scale, scale);
            }
            else
            {
                float worldHeight = 2f * c.planeDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float s = worldHeight / size.y;
                rt.position = cam.transform.position + cam.transform.forward * c.planeDistance;
                rt.rotation = cam.transform.rotation;
                rt.localScale = new Vector3(s, s, s);
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        float alphaV = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;

        public float alpha
        {
            get => alphaV;
            set => alphaV = Mathf.Clamp01(value);
        }
    }
}

namespace UnityEngine.EventSystems
{
    // Base of the UI components.
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        float fill = 1f;
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}
