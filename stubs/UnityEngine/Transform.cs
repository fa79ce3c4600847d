// Stand-in for the engine (UnityEngine): transforms, with a real parent/child hierarchy and TRS maths.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        /// <summary>
        /// This stub defines only World, unlike Unity, whose Space also has Self = 1; any other
        /// value given to Rotate here turns about the local axes.
        /// </summary>
        World = 0
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Vector3 _pos, _scale = Vector3.one;
        Quaternion _rot = Quaternion.identity;

        internal Transform() { }

        /// <summary>
        /// Internal and read-only outside the class in this stub, unlike Unity, where parent is
        /// public and settable.
        /// </summary>
        internal Transform parent { get; private set; }
        public Transform root => parent is null ? this : parent.root;

        public Vector3 localPosition { get => _pos; set => _pos = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }

        public Vector3 position
        {
            get => parent is null ? _pos : parent.TransformPoint(_pos);
            set => _pos = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? _rot : parent.rotation * _rot;
            set => _rot = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        internal Vector3 lossyScale => parent is null ? _scale : Vector3.Scale(parent.lossyScale, _scale);
        /// <summary>
        /// Read-only here, as is forward below; Unity lets both eulerAngles and forward be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _pos + _rot * Vector3.Scale(_scale, position);
            return parent is null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parent is null ? position : parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(_rot) * (p - _pos);
            return new Vector3(Div(p.x, _scale.x), Div(p.y, _scale.y), Div(p.z, _scale.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion e = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.World) rotation = e * rotation;
            else _rot = _rot * e;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is object; t = t.parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is object && parent.IsChildOf(this) || ReferenceEquals(parent, this.parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                this.position = pos;
                this.rotation = rot;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                _scale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) EngineDriver.AwakeTree(gameObject);
        }

        // Engine: a destroyed object leaves its parent.
        internal void Detach()
        {
            parent?.Children.Remove(this);
            parent = null;
        }
    }
}
