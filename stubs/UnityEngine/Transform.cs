// Stand-in for the Unity engine (no Unity on these machines): the Transform and RectTransform
// hierarchy, written from the way src/ calls them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 localPositionValue;

        public virtual Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value); }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, whereas
        /// Unity throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform root => parentValue == null ? this : parentValue.root;

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentValue == null ? q : parentValue.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentValue == null ? p : parentValue.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation) * (q - localPosition), localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        Matrix4x4 LocalToWorld => parentValue == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentValue.LocalToWorld * Matrix4x4.TRS(localPosition, localRotation, localScale);
        internal Matrix4x4 worldToLocalMatrix => LocalToWorld.inverse;
        static Vector3 Divide(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 euler, Space space = Space.Self) => Turn(Quaternion.Euler(euler), space);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), space);
        void Turn(Quaternion q, Space space)
        {
            if (space == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                localScale = p == null ? scale : Divide(scale, p.lossyScale);
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !wasActive);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentValue) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// Only direct children are compared, by their whole name. Unity's Find also accepts a path
        /// of names separated by '/' and walks down the hierarchy along it.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform c in children) if (c.name == n) return c;
            return null;
        }
        public void SetSiblingIndex(int index)
        {
            // A transform without a parent keeps its place here. In Unity the sibling index also
            // sets the order of root objects in the scene.
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Mathf.Clamp(index, 0, parentValue.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Hands the hierarchy place over to a transform of another kind (a RectTransform added later).
        internal void MoveTo(Transform t)
        {
            t.parentValue = parentValue; t.localPositionValue = localPositionValue;
            t.localRotation = localRotation; t.localScale = localScale;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(this)] = t;
            t.children.AddRange(children);
            foreach (Transform c in children) c.parentValue = t;
            children.Clear();
        }

        internal override void OnDestroyed()
        {
            foreach (Transform c in children.ToArray()) Engine.DestroyNow(c.gameObject);
            parentValue?.children.Remove(this);
        }
    }

    // Anchored layout inside the parent's rect. Its localPosition follows from the anchors, the pivot
    // and anchoredPosition, as in the engine; a root canvas sets its own size (Canvas.cs).
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        float z;

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform)) return Vector2.zero;
                Rect pr = ParentRect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return pr.position + Vector2.Scale(pr.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference + anchoredPosition; return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorReference; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }
}
