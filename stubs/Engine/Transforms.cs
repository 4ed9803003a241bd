// Stand-in for the engine's transforms, canvases and cameras (UnityEngine): the hierarchy and
// the layout math the plugin reads. An overlay canvas's world space is screen pixels, origin
// bottom-left. Not the engine's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new();
        Vector3 m_LocalPosition;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // On a root transform this does nothing here, whereas Unity reorders the scene's root
            // objects.
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(Mathf.Clamp(index, 0, m_Parent.m_Children.Count), this);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_Parent?.m_Children.Remove(this);
            m_Parent = newParent;
            newParent?.m_Children.Add(this);
            if (worldPositionStays) position = world;
            if (newParent != null && newParent.gameObject.activeInHierarchy) gameObject.AwakeTree();
        }

        public Matrix4x4 localToWorldMatrix =>
            (m_Parent != null ? m_Parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = m_Parent != null ? m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Vector3 forward => localToWorldMatrix.MultiplyVector(Vector3.forward);

        internal virtual void CopyFrom(Transform other)
        {
            m_LocalPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        internal override Component CloneFor(GameObject owner)
        {
            var t = (Transform)System.Activator.CreateInstance(GetType(), true);
            t.gameObject = owner;
            t.CopyFrom(this);
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        float m_Z;

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        Canvas ScreenCanvas
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                return canvas != null && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas : null;
            }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>The rect in this transform's own space: the anchor rect in the parent plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ScreenCanvas is Canvas c) size = new Vector2(Screen.width / c.scaleFactor, Screen.height / c.scaleFactor);
                else
                {
                    Rect p = ParentRect;
                    size = new Vector2(p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                return new Rect(0f - pivot.x * size.x, 0f - pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where anchoredPosition 0 puts the pivot, in the parent's space.</summary>
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                float minX = p.x + p.width * anchorMin.x, maxX = p.x + p.width * anchorMax.x;
                float minY = p.y + p.height * anchorMin.y, maxY = p.y + p.height * anchorMax.y;
                return new Vector2(minX + (maxX - minX) * pivot.x, minY + (maxY - minY) * pivot.y);
            }
        }

        // An overlay root canvas covers the screen: centred on it, scaled by its scale factor.
        public override Vector3 localPosition
        {
            get
            {
                if (ScreenCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 r = AnchorReference;
                return new Vector3(r.x + anchoredPosition.x, r.y + anchoredPosition.y, m_Z);
            }
            set
            {
                Vector2 r = AnchorReference;
                anchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
                m_Z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get => ScreenCanvas is Canvas c ? new Vector3(c.scaleFactor, c.scaleFactor, c.scaleFactor) : base.localScale;
            set => base.localScale = value;
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is not RectTransform r) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
            sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; m_Z = r.m_Z;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    /// <summary>An orthographic camera in pixel units, looking along its forward axis, centred on the screen.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any camera on an active object counts here, taking the first one found; Unity's
        /// Camera.main returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindAnyObjectByType<Camera>();

        /// <summary>
        /// No projection is applied here. For example, a camera at the origin with identity
        /// rotation on an 800 by 600 screen maps world (10, 20, 5) to screen (410, 320, 5), whereas
        /// Unity would pass the point through the camera's projection and viewport.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            return new Vector3(local.x + Screen.width / 2f, local.y + Screen.height / 2f, local.z);
        }

        internal (Vector3 origin, Vector3 direction) ScreenPointToRay(Vector2 screen) =>
            (transform.localToWorldMatrix.MultiplyPoint3x4(new Vector3(screen.x - Screen.width / 2f, screen.y - Screen.height / 2f, 0f)), transform.forward);
    }

    public static class RectTransformUtility
    {
        /// <summary>The screen point on the rect's plane, in the rect's local space (through the camera unless overlay).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            if (rect == null) return false;
            Vector3 world = screenPoint;
            if (cam != null)
            {
                var (origin, direction) = cam.ScreenPointToRay(screenPoint);
                Vector3 normal = rect.forward;
                float along = Vector3.Dot(direction, normal);
                if (Mathf.Abs(along) < 1e-6f) return false;
                world = origin + direction * (Vector3.Dot(rect.position - origin, normal) / along);
            }
            localPoint = rect.worldToLocalMatrix.MultiplyPoint3x4(world);
            return true;
        }
    }

    public class Material : Object
    {
        readonly HashSet<string> m_Keywords = new();
        readonly Dictionary<int, Color> m_Colors = new();
        readonly Dictionary<int, float> m_Floats = new();

        /// <summary>
        /// Unity's Material has no parameterless constructor and needs a shader; this one holds
        /// only keywords and colour and float values by id.
        /// </summary>
        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            m_Keywords.UnionWith(source.m_Keywords);
            foreach (var p in source.m_Colors) m_Colors[p.Key] = p.Value;
            foreach (var p in source.m_Floats) m_Floats[p.Key] = p.Value;
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetColor(int id, Color value) => m_Colors[id] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
    }
}
