// Stand-in for the Unity engine, written for this project: the transform hierarchy. Positions
// follow parents through translation and scale; rotations are kept but not applied, as nothing is
// drawn. A RectTransform's anchoredPosition is its local position, and its rect comes from
// sizeDelta, the anchors' share of the parent rect and the pivot.
using System.Collections.Generic;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this stub keeps only the world position when worldPositionStays is true. Unity
    /// also adjusts local rotation and scale so the world ones stay, while this stub leaves
    /// localScale and localEulerAngles as they were.
    /// </summary>
    public class Transform : Component
    {
        internal Vector3 localPosition;
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }
        public Transform parent => parentTransform;
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// A direct child by name.
        /// </summary>
        public Transform Find(string n) => children.Find(child => child.name == n);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Scene scene = gameObject.scene;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (parent is null)
                gameObject.home = scene;
            if (worldPositionStays)
                position = worldPosition;
            World.ActiveChanged(gameObject, wasActive);
        }

        /// <summary>
        /// A root object gets sibling index 0 here, and SetSiblingIndex leaves it alone. In Unity,
        /// root objects keep an order among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentTransform is null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform is null)
                return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public Vector3 TransformPoint(Vector3 localPoint)
        {
            Vector3 scale = LossyScale;
            return position + new Vector3(localPoint.x * scale.x, localPoint.y * scale.y, localPoint.z * scale.z);
        }

        internal Vector3 InverseTransformPoint(Vector3 worldPoint)
        {
            Vector3 scale = LossyScale;
            Vector3 origin = position;
            return new Vector3(Unscale(worldPoint.x - origin.x, scale.x), Unscale(worldPoint.y - origin.y, scale.y), Unscale(worldPoint.z - origin.z, scale.z));
        }

        private Vector3 LossyScale
        {
            get
            {
                if (parentTransform is null)
                    return localScale;
                Vector3 outer = parentTransform.LossyScale;
                return new Vector3(outer.x * localScale.x, outer.y * localScale.y, outer.z * localScale.z);
            }
        }

        private static float Unscale(float value, float scale) => scale == 0f ? 0f : value / scale;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Unlike Unity's RectTransform, this pivot has no setter, so it always stays at the
        /// centre.
        /// </summary>
        public Vector2 pivot { get; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect
        {
            get
            {
                Rect area = parentTransform is RectTransform parentRect ? parentRect.rect : default;
                float width = sizeDelta.x + area.width * (anchorMax.x - anchorMin.x);
                float height = sizeDelta.y + area.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        /// <summary>
        /// Moves the lower-left edge and keeps the upper-right one where it was.
        /// </summary>
        public Vector2 offsetMin
        {
            set
            {
                Vector2 current = new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
                Vector2 change = new Vector2(value.x - current.x, value.y - current.y);
                sizeDelta = new Vector2(sizeDelta.x - change.x, sizeDelta.y - change.y);
                anchoredPosition = new Vector2(anchoredPosition.x + change.x * (1f - pivot.x), anchoredPosition.y + change.y * (1f - pivot.y));
            }
        }

        /// <summary>
        /// Moves the upper-right edge and keeps the lower-left one where it was.
        /// </summary>
        public Vector2 offsetMax
        {
            set
            {
                Vector2 current = new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
                Vector2 change = new Vector2(value.x - current.x, value.y - current.y);
                sizeDelta = new Vector2(sizeDelta.x + change.x, sizeDelta.y + change.y);
                anchoredPosition = new Vector2(anchoredPosition.x + change.x * pivot.x, anchoredPosition.y + change.y * pivot.y);
            }
        }
    }
}
