using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    /// <summary>
    /// The renderers of one object set apart for baking. They move to their own layer, which only
    /// the scene's camera renders, until Dispose puts them back. Positions given to the render
    /// calls are in the space of the view matrix, in which the bounds and shots are computed.
    /// </summary>
    public class BakingScene : IDisposable
    {
        /// <summary>
        /// The baking material that replaces one source shader. Materials made from it for each
        /// keyword set of the source materials are kept in materialsPerKeywords; their owner
        /// destroys them.
        /// </summary>
        public class MaterialBinding
        {
            public Material bakeMaterial;
            public Dictionary<string, Material> materialsPerKeywords;
            /// <summary>
            /// Properties both the source shader and the baking shader declare; their values are
            /// carried from each source material into its draw.
            /// </summary>
            public List<string> commonPropertyIds;
        }

        private struct DrawItem
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public int subMesh;
            public Material material;
            public MaterialPropertyBlock properties;
        }

        private readonly Renderer[] m_Renderers;
        private readonly Matrix4x4 m_View;
        private readonly Matrix4x4 m_ViewToWorld;
        private readonly int[] m_SavedLayers;
        private GameObject m_CameraObject;
        private Camera m_Camera;

        /// <param name="root">The hierarchy the renderers belong to.</param>
        /// <param name="view">Maps world space into the baking space.</param>
        /// <param name="layer">The layer the renderers are moved to while baking.</param>
        public BakingScene(GameObject root, Renderer[] renderers, Matrix4x4 view, int layer = 31)
        {
            m_Renderers = renderers;
            m_View = view;
            m_ViewToWorld = view.inverse;

            m_SavedLayers = new int[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                m_SavedLayers[i] = renderers[i].gameObject.layer;
                renderers[i].gameObject.layer = layer;
            }

            m_CameraObject = new GameObject("ImpostorBakingCamera") { hideFlags = HideFlags.HideAndDontSave };
            m_Camera = m_CameraObject.AddComponent<Camera>();
            // Disabled, so it renders only when asked to.
            m_Camera.enabled = false;
            m_Camera.orthographic = true;
            m_Camera.cullingMask = 1 << layer;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        }

        public void Dispose()
        {
            for (int i = 0; i < m_Renderers.Length; i++)
            {
                if (m_Renderers[i] != null)
                {
                    m_Renderers[i].gameObject.layer = m_SavedLayers[i];
                }
            }

            if (m_CameraObject != null)
            {
                UnityEngine.Object.DestroyImmediate(m_CameraObject);
                m_CameraObject = null;
                m_Camera = null;
            }
        }

        /// <summary>
        /// Renders the renderers with their own materials through an orthographic camera at from
        /// looking at to, showing orthoSize on each side of the centre between near and far. The
        /// target is cleared to transparent black first.
        /// </summary>
        public void Render(Vector3 from, Vector3 to, float near, float far, float orthoSize, RenderTexture target)
        {
            var forward = (to - from).normalized;
            // Close to vertical the world up is swapped for world right, as for the multi-view
            // bake, so the camera basis is never degenerate.
            var up = Mathf.Abs(Vector3.Dot(Vector3.up, forward)) < 0.99F ? Vector3.up : Vector3.right;

            var position = m_ViewToWorld.MultiplyPoint3x4(from);
            var lookAt = m_ViewToWorld.MultiplyPoint3x4(to);
            var transform = m_Camera.transform;
            transform.position = position;
            transform.rotation = Quaternion.LookRotation(lookAt - position, m_ViewToWorld.MultiplyVector(up));

            m_Camera.nearClipPlane = near;
            m_Camera.farClipPlane = far;
            m_Camera.orthographicSize = orthoSize;
            m_Camera.aspect = (float)target.width / target.height;
            m_Camera.targetTexture = target;
            m_Camera.Render();
            m_Camera.targetTexture = null;
        }

        /// <summary>
        /// Records into cmd one draw of every renderer per view, each with the baking material
        /// bound to its source shader; renderers of shaders without a binding are left out. The
        /// views map the baking space to a camera looking down +z, already shifted to their atlas
        /// tile, and share one orthographic projection of orthoSize on each side; the render
        /// targets and viewport are the caller's.
        /// </summary>
        public void RenderMultiView(CommandBuffer cmd, Matrix4x4[] views, int count, float near, float far, float orthoSize,
            Dictionary<Shader, MaterialBinding> bindings)
        {
            var items = CollectDrawItems(bindings);
            var projection = Matrix4x4.Ortho(-orthoSize, orthoSize, -orthoSize, orthoSize, near, far);
            // Unity view matrices look down -z, the views here down +z.
            var flipZ = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

            for (int i = 0; i < count; i++)
            {
                cmd.SetViewProjectionMatrices(flipZ * views[i] * m_View, projection);
                foreach (var item in items)
                {
                    cmd.DrawMesh(item.mesh, item.matrix, item.material, item.subMesh, 0, item.properties);
                }
            }
        }

        private List<DrawItem> CollectDrawItems(Dictionary<Shader, MaterialBinding> bindings)
        {
            var items = new List<DrawItem>();
            foreach (var renderer in m_Renderers)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                var materials = renderer.sharedMaterials;
                if (mesh == null || materials == null || materials.Length == 0)
                {
                    continue;
                }

                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // Extra submeshes reuse the last material, as the renderer draws them.
                    var source = materials[Mathf.Min(sub, materials.Length - 1)];
                    if (source == null || !bindings.TryGetValue(source.shader, out var binding))
                    {
                        continue;
                    }

                    items.Add(new DrawItem
                    {
                        mesh = mesh,
                        matrix = renderer.transform.localToWorldMatrix,
                        subMesh = sub,
                        material = GetMaterialForKeywords(binding, source),
                        properties = CopyCommonProperties(binding, source),
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// One copy of the baking material per set of source keywords, with the same keywords on.
        /// </summary>
        private static Material GetMaterialForKeywords(MaterialBinding binding, Material source)
        {
            var keywords = source.shaderKeywords;
            var key = string.Join(" ", keywords.OrderBy(k => k, StringComparer.Ordinal));
            if (!binding.materialsPerKeywords.TryGetValue(key, out var material))
            {
                material = new Material(binding.bakeMaterial) { hideFlags = HideFlags.HideAndDontSave };
                foreach (var keyword in keywords)
                {
                    material.EnableKeyword(keyword);
                }
                binding.materialsPerKeywords.Add(key, material);
            }
            return material;
        }

        /// <summary>
        /// The source material's values of the shared properties, as a block for its draw, so
        /// draws sharing a baking material keep their own values.
        /// </summary>
        private static MaterialPropertyBlock CopyCommonProperties(MaterialBinding binding, Material source)
        {
            var block = new MaterialPropertyBlock();
            var shader = source.shader;
            foreach (var id in binding.commonPropertyIds)
            {
                int index = shader.FindPropertyIndex(id);
                if (index < 0)
                {
                    continue;
                }

                switch (shader.GetPropertyType(index))
                {
                    case ShaderPropertyType.Texture:
                        var texture = source.GetTexture(id);
                        if (texture != null)
                        {
                            block.SetTexture(id, texture);
                        }
                        break;
                    case ShaderPropertyType.Color:
                        block.SetColor(id, source.GetColor(id));
                        break;
                    case ShaderPropertyType.Vector:
                        block.SetVector(id, source.GetVector(id));
                        break;
                    default:
                        block.SetFloat(id, source.GetFloat(id));
                        break;
                }
            }
            return block;
        }
    }
}
