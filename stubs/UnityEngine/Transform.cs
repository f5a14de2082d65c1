// Stand-in for UnityEngine.Transform and RectTransform written for this build: the hierarchy and
// position, rotation and scale composed through the parents. RectTransform only keeps its layout state.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        public bool hasChanged { get; set; }
        public Transform parent { get => m_Parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * v;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            bool was = gameObject.activeInHierarchy;
            SetParentInternal(parent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x == 0 ? s.x : s.x / ps.x, ps.y == 0 ? s.y : s.y / ps.y, ps.z == 0 ? s.z : s.z / ps.z);
            }
            Host.ActivationChanged(gameObject, was);
        }

        internal void SetParentInternal(Transform parent)
        {
            var scene = root.gameObject.m_Scene;
            if (m_Parent == null) gameObject.m_Scene?.roots.Remove(gameObject);
            else m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) { parent.m_Children.Add(this); gameObject.m_Scene = null; }
            else { gameObject.m_Scene = scene; scene?.roots.Add(gameObject); }
        }

        internal void TakePlaceOf(Transform old)
        {
            CopyLocal(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            m_Children.AddRange(old.m_Children);
            foreach (var c in m_Children) c.m_Parent = this;
            old.m_Destroyed = true;
        }

        internal void CopyLocal(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
        }

        public int GetSiblingIndex() => m_Parent == null ? (gameObject.m_Scene?.roots.IndexOf(gameObject) ?? 0) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var list = m_Parent?.m_Children;
            if (list == null) return;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null); }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        [field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z); set => anchoredPosition = value; }
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100, 100);
        // A new size is told to the object's components, as Unity's OnRectTransformDimensionsChange.
        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { if (m_SizeDelta == value) return; m_SizeDelta = value; if (gameObject.activeInHierarchy) gameObject.SendMessage("OnRectTransformDimensionsChange", SendMessageOptions.DontRequireReceiver); }
        }
        [field: SerializeField] public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 offsetMin { get; set; }
        [field: SerializeField] public Vector2 offsetMax { get; set; }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
            => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public void GetWorldCorners(Vector3[] fourCornersArray) => GetCorners(fourCornersArray, true);
        public void GetLocalCorners(Vector3[] fourCornersArray) => GetCorners(fourCornersArray, false);
        void GetCorners(Vector3[] corners, bool world)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
            if (world) for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}
