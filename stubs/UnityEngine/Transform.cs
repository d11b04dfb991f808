// Stands in for Unity's Transform: a local pose under a parent, and the conversions to world space.
namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }

        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            var scaled = new Vector3(position.x * localScale.x, position.y * localScale.y, position.z * localScale.z);
            var inParent = localPosition + localRotation * scaled;
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        /// <summary>Rotation only: scale does not change a direction.</summary>
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>Hangs this under a parent; worldPositionStays keeps where it stands and how it faces.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var at = TransformPoint(new Vector3());
            var turned = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            localPosition = newParent == null ? at : newParent.InverseTransformPoint(at);
            // When worldPositionStays is true, this stub keeps localScale as it was, so a scaled
            // new parent changes the child's world size. Unity also adjusts localScale to keep the
            // world scale.
            localRotation = newParent == null ? turned : newParent.rotation.Inverse * turned;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var inParent = parent == null ? position : parent.InverseTransformPoint(position);
            var local = localRotation.Inverse * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }
}
