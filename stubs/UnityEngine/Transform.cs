// Stand-in for Unity's Transform and RectTransform: the scene hierarchy with local and world poses (written from the mod's calls).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        [NonSerialized] Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, this)) throw new ArgumentException("A transform cannot be its own parent.");
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            Host.Refresh(gameObject);
        }
        public bool IsChildOf(Transform other) { for (Transform t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, other)) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (!c.destroyed && c.gameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT is null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = parentT is null ? p : parentT.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        // Corners of the rect in world space: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Unlike Unity, which builds the corners from the rect around the pivot and links
            // anchoredPosition to localPosition through the anchors, this stub centres the rect on
            // anchoredPosition as an extra offset in the transform's own space and ignores the
            // pivot and anchors.
            Vector2 half = sizeDelta * 0.5f;
            corners[0] = TransformPoint(new Vector3(anchoredPosition.x - half.x, anchoredPosition.y - half.y, 0));
            corners[1] = TransformPoint(new Vector3(anchoredPosition.x - half.x, anchoredPosition.y + half.y, 0));
            corners[2] = TransformPoint(new Vector3(anchoredPosition.x + half.x, anchoredPosition.y + half.y, 0));
            corners[3] = TransformPoint(new Vector3(anchoredPosition.x + half.x, anchoredPosition.y - half.y, 0));
        }
    }
}
