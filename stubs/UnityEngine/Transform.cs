// Stand-in for UnityEngine.Transform and RectTransform: a parent chain with local position,
// rotation and scale, child lookup by name, and the UI rect a RectTransform gets from its anchors
// inside its parent's rect.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localEuler;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 localEulerAngles
        {
            // Gives the last value set through this property. Setting localRotation or rotation
            // leaves it unchanged, whereas Unity derives the angles from the current rotation.
            get => localEuler;
            set
            {
                localEuler = value;
                localRotation = Quaternion.Euler(value);
            }
        }

        public Transform parent => parentTransform;

        /// <summary>
        /// Only the parent's localScale is applied, not the scale of ancestors above it. Unity uses
        /// the full accumulated parent matrix.
        /// </summary>
        public Vector3 position
        {
            get => parentTransform == null
                ? localPosition
                : parentTransform.position + (parentTransform.rotation * Vector3.Scale(parentTransform.localScale, localPosition));
            set
            {
                if (parentTransform == null)
                {
                    localPosition = value;
                    return;
                }

                Vector3 local = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                Vector3 scale = parentTransform.localScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        internal IReadOnlyList<Transform> Children => children;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            if (newParent != null)
            {
                gameObject.WakeIfActive();
            }
        }

        // A direct child with that name, or null.
        public Transform Find(string childName)
        {
            // Only direct children are matched by exact name. Unity's Transform.Find also accepts
            // a path of names separated by '/'.
            foreach (Transform child in children)
            {
                if (child && child.gameObject.name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        internal virtual void CopyTo(Transform copy)
        {
            copy.localPosition = localPosition;
            copy.localRotation = localRotation;
            copy.localScale = localScale;
            copy.localEuler = localEuler;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // The span between the anchors inside the parent's rect, plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform parentRect ? parentRect.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyTo(Transform copy)
        {
            base.CopyTo(copy);
            var rectCopy = (RectTransform)copy;
            rectCopy.anchorMin = anchorMin;
            rectCopy.anchorMax = anchorMax;
            rectCopy.pivot = pivot;
            rectCopy.sizeDelta = sizeDelta;
            rectCopy.anchoredPosition = anchoredPosition;
        }
    }
}
