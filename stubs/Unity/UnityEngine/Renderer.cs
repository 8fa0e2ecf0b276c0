// Stand-in for the Unity engine (UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter): components that keep the mesh and materials an object is drawn with.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // The mesh bounds carried into world space as an axis-aligned box.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return TransformBounds(transform.localToWorldMatrix, mesh.bounds);
            }
        }

        internal virtual Mesh GetMesh() => null;

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 center = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            var extents = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(center, extents * 2F);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh GetMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Bounds come from the shared mesh's own bounds under the transform. Unity's skinned
        /// renderer reports bounds from its localBounds and root bone instead.
        /// </summary>
        internal override Mesh GetMesh() => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
