// Stand-in of the Unity engine, written from the plug-in's calls: Transform, the object tree with
// local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        /// <summary>
        /// Only Self is declared, so Rotate's world branch can be reached only through a cast;
        /// Unity's Space also has World, with value 0.
        /// </summary>
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTr;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos = Vector3.zero;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => parentTr;
            set => SetParent(value, true);
        }

        internal Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTr != null)
                    t = t.parentTr;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
                throw new InvalidOperationException("Transform child out of bounds");
            return children[index];
        }

        public int GetSiblingIndex() => parentTr != null ? parentTr.children.IndexOf(this) : Engine.RootIndex(this);

        public bool IsChildOf(Transform parent)
        {
            if (parent == null)
                return false;
            for (Transform t = this; t != null; t = t.parentTr)
                if (ReferenceEquals(t, parent))
                    return true;
            return false;
        }

        // Children are walked by index, as Unity does, so a child moved away while walking is skipped.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++)
                yield return children[i];
        }

        // A path of child names under this transform ("a/b/c").
        public Transform Find(string n)
        {
            if (n == null)
                throw new ArgumentNullException("n");
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform c in t.children)
                {
                    if (c.go.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTr))
                return;
            if (p != null && p.IsChildOf(this))
                throw new InvalidOperationException("Cannot make '" + name + "' a child of one of its own children.");
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            bool wasActive = go.activeInHierarchy;
            if (parentTr != null)
                parentTr.children.Remove(this);
            else
                Engine.RemoveRoot(this);
            if (p == null)
            {
                go.sceneIndex = Engine.SceneOf(parentTr);
                parentTr = null;
                Engine.AddRoot(this);
            }
            else
            {
                parentTr = p;
                p.children.Add(this);
            }
            if (worldPositionStays)
            {
                localRot = parentTr != null ? Quaternion.Normalize(Quaternion.Inverse(parentTr.rotation) * wr) : wr;
                Vector3 ps = parentTr != null ? parentTr.lossyScale : Vector3.one;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                localPos = parentTr != null ? parentTr.InverseTransformPoint(wp) : wp;
            }
            if (go.activeInHierarchy != wasActive)
                Engine.ActiveChanged(go, !wasActive);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScl;
            set => localScl = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRot = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentTr != null ? parentTr.localToWorldMatrix.MultiplyPoint3x4(localPos) : localPos;
            set => localPos = parentTr != null ? parentTr.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTr != null ? parentTr.rotation * localRot : localRot;
            set => localRot = parentTr != null ? Quaternion.Normalize(Quaternion.Inverse(parentTr.rotation) * value) : Quaternion.Normalize(value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        // The scale left over when the world rotation is taken out of the world matrix.
        public Vector3 lossyScale
        {
            get
            {
                if (parentTr == null)
                    return localScl;
                Matrix4x4 rs = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(rs.m00, rs.m11, rs.m22);
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTr != null ? parentTr.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        // Turns about a world axis through a world point, moving the position along.
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        // Points forward at the target, with up kept toward the world's up.
        public void LookAt(Transform target)
        {
            Vector3 to = target.position - position;
            if (to.sqrMagnitude > 0f)
                rotation = Quaternion.LookRotation(to, Vector3.up);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self)
                localRotation = localRot * q;
            else
                rotation = q * rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
                localRotation = localRot * Quaternion.AngleAxis(angle, axis);
            else
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }

    // A UI object's transform; nothing in the stand-in makes one.
    public sealed class RectTransform : Transform
    {
        private RectTransform()
        {
        }
    }
}
