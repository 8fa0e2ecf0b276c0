/*
 * Builds impostor meshes: a quad pyramid, or a tight mesh that follows the object's silhouette.
 * For the tight mesh, the scene is rendered from every snapshot of a 20-frame octahedral shot into
 * one temporary, and each render is blended with the BlitAdditive shader into an accumulation
 * target. The accumulated red is then moved into alpha with Repack and read back into a Texture2D
 * that BillboardGenerator turns into a mesh. Both kinds of mesh get a cube of bounds one sphere
 * diameter wide around the sphere centre.
 */
using Colossal.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition.Internal;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    public static class BakeMesh
    {
        public static Mesh CreateTightMesh(
            BakingScene scene,
            BoundingSphere bounds,
            float detail, uint extrude, System.Action<Texture> onDebugOutputTexture = null)
        {
            var mat = CoreUtils.CreateEngineMaterial(Shader.Find("Hidden/AssetPipeline/Impostor/BlitAdditive"));

            // Lerp clamps detail to 0..1, so the mask is 20 to 100 pixels square; for example,
            // detail 0.5 gives 60.
            int dimension = (int)Mathf.Lerp(20F, 100F, detail);
            var shapeTexture = RenderTexture.GetTemporary(dimension, dimension, 0, GraphicsFormat.R16G16B16A16_SFloat);
            BakeMaterials.PrepareRenderTexture(shapeTexture, new Color(0, 0, 0, 0));

            var top = RenderTexture.GetTemporary(dimension, dimension, 0, GraphicsFormat.R16G16B16A16_SFloat);
            BakeMaterials.PrepareRenderTexture(top, new Color(0, 0, 0, 0));

            var ss = Octahedral.CreateSphericalshot(bounds.position, bounds.radius, 20, true);
            var cmd = new CommandBuffer();
            foreach (var ssSnapshot in ss.snapshots)
            {
                scene.Render(ssSnapshot.from, ssSnapshot.to, 0F, ss.radius * 2f, ss.radius, top);

                cmd.Clear();
                // The Load action keeps what earlier snapshots drew, so each snapshot is blended
                // onto the ones before it.
                cmd.SetRenderTarget(shapeTexture, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                cmd.DrawProcedural(Matrix4x4.identity, mat, 0, MeshTopology.Quads, 4);
                mat.SetTexture("_MainTex", top);

                Graphics.ExecuteCommandBuffer(cmd);
            }
            cmd.Release();

            // Moves the accumulated red into top's alpha, then copies top back so that
            // shapeTexture holds the mask in alpha.
            BakeMaterials.Repack(BakeMaterials.Packing.RToA, shapeTexture, top);

            Graphics.Blit(top, shapeTexture);
            // The read-back is uncompressed, and ToTexture2D turns the half-float format into
            // 8-bit RGBA.
            var shapeMask = ToTexture2D("TightMeshMask", shapeTexture, shapeTexture.graphicsFormat, false);

            if (onDebugOutputTexture != null)
            {
                onDebugOutputTexture(shapeMask);
            }
            var mesh = BillboardGenerator.CreateTightMesh(shapeMask, dimension, extrude);

            mesh.bounds = new Bounds(bounds.position, Vector3.one * bounds.radius * 2F);

            RenderTexture.ReleaseTemporary(top);
            RenderTexture.ReleaseTemporary(shapeTexture);
            // The mask is destroyed after the mesh is built, so a debug callback that needs it
            // later has to keep its own copy.
            UnityUtils.Destroy(shapeMask);
            CoreUtils.Destroy(mat);

            return mesh;
        }

        public static Mesh CreateBillboardMesh(BoundingSphere bounds)
        {
            var mesh = BillboardGenerator.CreatePyramidQuad();
            mesh.bounds = new Bounds(bounds.position, Vector3.one * bounds.radius * 2F);
            return mesh;
        }

        /// <summary>
        /// Reads target into a new hidden, point-filtered texture and restores whichever render
        /// texture was active before. Compression, when requested, runs before Apply.
        /// </summary>
        private static Texture2D ToTexture2D(
            string name, RenderTexture target, GraphicsFormat format,
            bool compress = true)
        {
            var cf = TextureCreationFlags.None;
            if (format == GraphicsFormat.R16G16B16A16_SFloat)
            {
                format = GraphicsFormat.R8G8B8A8_UNorm;
            }

            Texture2D mask = new Texture2D(target.width, target.height, format, cf)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point
            };

            var asset = mask;

            var active = RenderTexture.active;
            RenderTexture.active = target;

            asset.ReadPixels(new Rect(0, 0, asset.width, asset.height), 0, 0);
            if (compress)
            {
                asset.Compress(true);
            }
            RenderTexture.active = active;
            asset.Apply();

            return asset;
        }
    }
}
