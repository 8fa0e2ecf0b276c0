/*
 * Bakes an impostor from user shaders. It renders every snapshot of a spherical shot into a set of
 * same-size render targets that share one depth buffer, optionally dilates them against an alpha
 * mask, and rewrites the depth target. It then reads each target back into a Texture2D and assigns
 * it to a copy of the rendering material. GenerateMaterialImpostor builds the targets,
 * CompleteUserFillInMaterial records and runs one command buffer, and CreateFillInMaterial reads
 * the pixels and destroys the targets, so the buffer has to run before the read-back. The fixed
 * blit, dilate and depth materials are made once in the constructor and shared by every bake,
 * while the per-shader baking table is rebuilt on each bake.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    public class BakeMaterials : System.IDisposable
    {
        private Material m_DilateMaterial;
        private Material m_BlitMaterial;
        private Material m_BlitAlphaToAlphaMaterial;
        private Material m_BlitRedToAlphaMaterial;
        private Material m_BlitAlphaToRedMaterial;
        private Material m_ConvertDepthMaterial;
        private Material m_ConvertDepthNormalizedMaterial;

        /// <summary>
        /// Reused by every dilation pass and cleared at the start of DilateOutputs, so textures
        /// bound in an earlier call don't carry over.
        /// </summary>
        private MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Keyed by input shader, rebuilt by GenerateUserImpostor and handed to the scene renderer.
        /// The bakeMaterial of each entry belongs to the caller; only the per-keyword materials are
        /// destroyed here.
        /// </summary>
        private Dictionary<Shader, BakingScene.MaterialBinding> m_UserBakingMaterials = new Dictionary<Shader, BakingScene.MaterialBinding>();

        public BakeMaterials()
        {
            m_DilateMaterial = new Material(Shader.Find("Hidden/AssetPipeline/Impostors/Dilate"));

            m_BlitAlphaToAlphaMaterial = new Material(Shader.Find("Hidden/AssetPipeline/Impostor/BlitMask"));
            m_BlitMaterial = new Material(Shader.Find("Hidden/AssetPipeline/Impostor/Blit"));

            // Uses the Blit shader with colour mixing and writes only alpha, with the alpha mix
            // vector picking source red. DilateOutputs uses it to put an R8 mask back into a
            // target's alpha.
            m_BlitRedToAlphaMaterial = new Material(m_BlitMaterial.shader);
            m_BlitRedToAlphaMaterial.EnableKeyword("COLOR_MIX_ON");
            m_BlitRedToAlphaMaterial.SetInt("_ColorWriteMask", (int)ColorWriteMask.Alpha);
            m_BlitRedToAlphaMaterial.SetVector("_ColorMixA", new Vector4(1, 0, 0, 0));

            // The reverse direction: only red is written, taken from source alpha. It copies a
            // mask, or depth stored in alpha, into a single-channel temporary.
            m_BlitAlphaToRedMaterial = new Material(m_BlitMaterial.shader);
            m_BlitAlphaToRedMaterial.EnableKeyword("COLOR_MIX_ON");
            m_BlitAlphaToRedMaterial.SetInt("_ColorWriteMask", (int)ColorWriteMask.Red);
            m_BlitAlphaToRedMaterial.SetVector("_ColorMixR", new Vector4(0, 0, 0, 1));

            // Writes only alpha, so converting depth back into its target leaves that target's
            // colour channels as they were.
            m_ConvertDepthMaterial = new Material(Shader.Find("Hidden/AssetPipeline/Impostor/ConvertDepth"));
            m_ConvertDepthMaterial.SetInt("_ColorWriteMask", (int)ColorWriteMask.Alpha);

            m_ConvertDepthNormalizedMaterial = new Material(m_ConvertDepthMaterial.shader);
            m_ConvertDepthNormalizedMaterial.EnableKeyword("NORMALIZE_DEPTH_ON");
            m_ConvertDepthNormalizedMaterial.SetInt("_ColorWriteMask", (int)ColorWriteMask.Red);
        }

        /// <summary>
        /// Destroys every material made in the constructor plus the keyword materials left from the
        /// last bake, so the instance can't bake again afterwards.
        /// </summary>
        public void Dispose()
        {
            Object.DestroyImmediate(m_BlitMaterial);
            Object.DestroyImmediate(m_DilateMaterial);
            Object.DestroyImmediate(m_BlitAlphaToAlphaMaterial);
            Object.DestroyImmediate(m_BlitRedToAlphaMaterial);
            Object.DestroyImmediate(m_BlitAlphaToRedMaterial);
            Object.DestroyImmediate(m_ConvertDepthMaterial);
            Object.DestroyImmediate(m_ConvertDepthNormalizedMaterial);
            ClearUserBakingMaterials();
        }

        /// <summary>
        /// Destroys only the per-keyword materials of each entry and then empties the table;
        /// bakeMaterial references come from the caller's userShaderBindings and stay alive.
        /// </summary>
        private void ClearUserBakingMaterials()
        {
            foreach (var pair in m_UserBakingMaterials)
            {
                foreach (var perKeyword in pair.Value.materialsPerKeywords)
                {
                    Object.DestroyImmediate(perKeyword.Value);
                }
            }
            m_UserBakingMaterials.Clear();
        }

        /// <summary>
        /// For each output channel, holds the index of the input channel that the ChannelPacking
        /// shader in Repack copies into it, with 0..3 as R, G, B, A and -1 choosing no input
        /// channel. For example, RGToGB sends input R to output G and input G to output B.
        /// </summary>
        public struct Packing
        {
            public int RSource;
            public int GSource;
            public int BSource;
            public int ASource;

            public static Packing RGB
                => new Packing { RSource = 0, GSource = 1, BSource = 2, ASource = -1 };
            public static Packing PackNormalRGB
                => new Packing { RSource = 0, GSource = 1, BSource = 2, ASource = -1 };
            public static Packing RGBA
                => new Packing { RSource = 0, GSource = 1, BSource = 2, ASource = 3 };

            public static Packing RToA
                => new Packing { RSource = -1, GSource = -1, BSource = -1, ASource = 0 };
            public static Packing RGToGB
                => new Packing { RSource = -1, GSource = 0, BSource = 1, ASource = -1 };
            public static Packing AToR
                => new Packing { RSource = 3, GSource = -1, BSource = -1, ASource = -1 };
            public static Packing RToR
                => new Packing { RSource = 0, GSource = -1, BSource = -1, ASource = -1 };
            public static Packing RToG
                => new Packing { RSource = -1, GSource = 0, BSource = -1, ASource = -1 };
            public static Packing RToB
                => new Packing { RSource = -1, GSource = -1, BSource = 0, ASource = -1 };
        }

        /// <summary>
        /// Pass indices of the dilate shader; DilateOutputs draws with DrawFullscreen.
        /// </summary>
        private enum ShaderPass
        {
            Blit = 0,
            DrawFullscreen = 1,
        }

        /// <summary>
        /// Clears both colour and depth of rt to color and leaves rt as RenderTexture.active.
        /// </summary>
        public static void PrepareRenderTexture(RenderTexture rt, Color color)
        {
            RenderTexture.active = rt;
            GL.Clear(true, true, color);
        }

        [System.Serializable]
        public struct TextureBinding
        {
            public string PropertyName;
            public GraphicsFormat Format;
            public string EnableKeywordIfNonBlack;
            public CompressionQuality Compression;
            public bool EnableMipMaps;

            public enum CompressionQuality
            {
                None,
                Normal,
                High
            }
        }

        /// <summary>
        /// Makes one square target per texture binding at settings.resolution, in binding order, so
        /// result i matches TextureBindings[i], which AlphaTextureIndex and DepthTextureIndex index
        /// into. The caller owns the targets until CreateFillInMaterial destroys them.
        /// </summary>
        private static BakeMaterials.MaterialBinding[] CreateUserMaterialBindings(ImpostorPostProcessor.ImpostorSettings settings,
            BakeMaterials.TextureBinding[] outputUserTextures)
        {
            // All MRT must have the same depth buffer, we allocate the first one
            int depthBits = 32;
            var bindings = new MaterialBinding[outputUserTextures.Length];
            for (int i = 0; i < outputUserTextures.Length; i++)
            {
                var rt = new RenderTexture(settings.resolution, settings.resolution, depthBits, outputUserTextures[i].Format, 1);
                depthBits = 0; // the other RT will use this one as shared depth buffer
                bindings[i] = new BakeMaterials.MaterialBinding()
                {
                    OutputRenderTexture = rt,
                    TexturePropertyBinding = outputUserTextures[i]
                };
            }
            return bindings;
        }

        /// <summary>
        /// Leaves generatedAssets untouched when there is no user shader binding or no texture
        /// binding. Otherwise it fills generatedAssets.material and textures. A commandBuffer
        /// passed in is recorded into and executed here but not released.
        /// </summary>
        public void GenerateMaterialImpostor(BakingScene scene,
            ImpostorPostProcessor.ImpostorSettings settings,
            ImpostorRenderingSettings renderSettings,
            ImpostorPostProcessor.GeneratedAssets generatedAssets,
            Dictionary<Shader, Material> userShaderBindings,
            CommandBuffer commandBuffer = null)
        {
            if (userShaderBindings != null &&
                userShaderBindings.Count > 0 &&
                renderSettings.TextureBindings != null &&
                renderSettings.TextureBindings.Length > 0)
            {
                var bindings = CreateUserMaterialBindings(settings, renderSettings.TextureBindings);
                CompleteUserFillInMaterial(bindings, scene, settings, renderSettings, generatedAssets, userShaderBindings, commandBuffer);
            }
        }

        private void CompleteUserFillInMaterial(BakeMaterials.MaterialBinding[] bindings,
            BakingScene scene,
            ImpostorPostProcessor.ImpostorSettings settings,
            ImpostorRenderingSettings renderSettings,
            ImpostorPostProcessor.GeneratedAssets assets,
            Dictionary<Shader, Material> userShaderBindings,
            CommandBuffer userCmd = null)
        {
            // A pooled buffer is used only when the caller gives none; in that case this method
            // releases it. Either buffer is run here, before the pixels are read.
            var cmd = userCmd ?? CommandBufferPool.Get("ImpostorUserBake");

            // Binds all colour buffers at once as MRT with the first target's depth, so one scene
            // pass writes every output. TextureBindings and bindings have the same length because
            // the bindings were built from it.
            var mrts = new RenderTargetIdentifier[renderSettings.TextureBindings.Length];
            var depth = bindings[0].OutputRenderTexture.depthBuffer;
            for (int i = 0; i < bindings.Length; i++)
            {
                mrts[i] = bindings[i].OutputRenderTexture.colorBuffer;
            }

            cmd.SetRenderTarget(mrts, depth);
            // Colour and the shared depth start at zero before any snapshot is drawn.
            cmd.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));

            GenerateUserImpostor(cmd, scene, assets.sphericalshot, bindings, userShaderBindings, renderSettings, settings.dilate);

            // The buffer runs before CreateFillInMaterial reads the pixels and destroys the
            // render textures it draws to.
            Graphics.ExecuteCommandBuffer(cmd);
            CreateFillInMaterial(cmd, bindings, renderSettings.Material, assets);

            // Only a pooled buffer goes back to the pool; a caller's buffer keeps everything
            // recorded into it.
            if (userCmd == null)
            {
                CommandBufferPool.Release(cmd);
            }
        }

        /// <summary>
        /// Copies the rendering material, reads each target back into a new Texture2D in binding
        /// order and assigns it, then writes the frame count, size and offset. assets.textures is
        /// created or resized to the binding count, and a slot ends up null when its texture was
        /// dropped as black.
        /// </summary>
        private static void CreateFillInMaterial(CommandBuffer cmd, BakeMaterials.MaterialBinding[] bindings, Material renderingMaterial, ImpostorPostProcessor.GeneratedAssets assets)
        {
            assets.material = new Material(renderingMaterial);

            if (assets.textures == null)
            {
                assets.textures = new Texture2D[bindings.Length];
            }
            else if (assets.textures.Length != bindings.Length)
            {
                System.Array.Resize(ref assets.textures, bindings.Length);
            }

            for (int j = 0; j != bindings.Length; j++)
            {
                var binding = bindings[j];
                var propertyBinding = binding.TexturePropertyBinding;

                var width = binding.OutputRenderTexture.width;
                var height = binding.OutputRenderTexture.width;

                // Every non-impostor asset gets a mip chain, and an impostor gets one only when
                // the binding asks for it. For example, isImpostor true with EnableMipMaps false
                // gives no mips and bilinear filtering.
                bool hasMips = !assets.isImpostor || propertyBinding.EnableMipMaps;
                var t = new Texture2D(width, height, propertyBinding.Format, hasMips ? TextureCreationFlags.MipChain : TextureCreationFlags.None);

                t.name = propertyBinding.PropertyName;
                t.filterMode = hasMips ? FilterMode.Trilinear : FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;

                // Specify used render target
                RenderTexture.active = binding.OutputRenderTexture;
                // ReadPixels reads from RenderTexture.active, which is why the target is bound
                // first. The last argument rebuilds mips from the read level, and Apply uploads
                // them.
                t.ReadPixels(new Rect(0, 0, width, height), 0, 0, true);
                t.Apply();
                RenderTexture.active = null;

                // May destroy t and set it to null, in which case null is what lands in
                // assets.textures[j].
                SetAssetMaterialTexture(assets.material, ref t, propertyBinding, assets.sphericalshot.shape == ImpostorShape.Octahedral);

                // Once its pixels are copied, the target is destroyed, ending the ownership that
                // began in CreateUserMaterialBindings.
                Object.DestroyImmediate(binding.OutputRenderTexture);
                assets.textures[j] = t;
            }

            var sa = assets.sphericalshot;

            // Results to encoding settings
            assets.material.SetFloat("_ImpostorFrames", (float)sa.frames);
            // Size is the sphere diameter; for example, radius 3 gives 6.
            assets.material.SetFloat("_ImpostorSize", sa.sphereBounds.radius * 2F);
            assets.material.SetVector("_ImpostorOffset", sa.sphereBounds.position);
        }

        /// <summary>
        /// Sets the mapping keyword and the texture on material for one binding. isSpherical is
        /// true for an octahedral shot and selects the octahedral keyword; otherwise the
        /// hemi-octahedral keyword is set.
        /// </summary>
        private static void SetAssetMaterialTexture(Material material, ref Texture2D tex, BakeMaterials.TextureBinding binding, bool isSpherical)
        {

            // A texture in which every pixel equals 0xFF000000 counts as empty. It is destroyed,
            // its keyword is turned off, no texture is assigned, and the caller's reference is
            // cleared.
            if (binding.EnableKeywordIfNonBlack != null)
            {
                var isBlack = true;
                // Reads mip 0 as 32-bit words, and the scan stops at the first pixel that differs.
                var pixels = tex.GetPixelData<uint>(0);
                for (int i = 0; i != pixels.Length; i++)
                {
                    if (pixels[i] != 0xFF000000)
                    {
                        isBlack = false;
                        break;
                    }
                }
                if (isBlack)
                {
                    Object.DestroyImmediate(tex);
                    material.DisableKeyword(binding.EnableKeywordIfNonBlack);
                    tex = null;
                    return;
                }
                material.EnableKeyword(binding.EnableKeywordIfNonBlack);
            }
            if (isSpherical)
            {
                material.SetKeyword(new LocalKeyword(material.shader, "_IMPOSTORMAPPINGTYPE_OCTAHEDRAL"), true);
            }
            else
            {
                material.SetKeyword(new LocalKeyword(material.shader, "_IMPOSTORMAPPINGTYPE_HEMI_OCTAHEDRAL"), true);
            }
            // A missing property only logs a warning; SetTexture still runs.
            if (material.shader.FindPropertyIndex(binding.PropertyName) < 0)
            {
                Debug.LogWarning("Shader \"" + material.shader.name + "\" doesn't have texture property named \"" + binding.PropertyName + "\"");
            }
            material.SetTexture(binding.PropertyName, tex);

            // Compression happens after assignment, on the same texture object the material now
            // references; High requests high-quality compression.
            if (binding.Compression != BakeMaterials.TextureBinding.CompressionQuality.None)
            {
                tex.Compress(binding.Compression == BakeMaterials.TextureBinding.CompressionQuality.High);
            }
        }

        /// <summary>
        /// Rewrites output channel by channel from input according to packing. The current output
        /// is copied first because the shader reads it as _Dst while drawing into output, and a
        /// texture can't be sampled while it is the bound target. The copy and the temporary
        /// material are destroyed afterwards.
        /// </summary>
        public static void Repack(Packing packing, RenderTexture input, RenderTexture output)
        {
            var dstCopy = new RenderTexture(output);
            Graphics.Blit(output, dstCopy);

            var mat = new Material(Shader.Find("Hidden/AssetPipeline/ChannelPacking"));
            mat.SetTexture("_Src", input);
            mat.SetTexture("_Dst", dstCopy);
            mat.SetInt("PackR", packing.RSource);
            mat.SetInt("PackG", packing.GSource);
            mat.SetInt("PackB", packing.BSource);
            mat.SetInt("PackA", packing.ASource);

            Graphics.Blit(null, output, mat);

            Object.DestroyImmediate(dstCopy);
            Object.DestroyImmediate(mat);
        }

        /// <summary>
        /// Pairs a bake target with the binding that says where its pixels go.
        /// </summary>
        public struct MaterialBinding
        {
            public RenderTexture OutputRenderTexture;
            public TextureBinding TexturePropertyBinding;
        }

        /// <summary>
        /// Records the whole user bake into cmd: one view matrix per snapshot, a table of bake
        /// materials, a multi-view render into the already bound and cleared MRT, optional dilation
        /// and the depth conversion. Nothing runs until the buffer is executed.
        /// </summary>
        private void GenerateUserImpostor(CommandBuffer cmd, BakingScene scene, SphericalShot sphericalShot,
            BakeMaterials.MaterialBinding[] bindings,
            Dictionary<Shader, Material> userShaderBindings,
            ImpostorRenderingSettings renderSettings,
            int dilateWidth)
        {
            // Width of the atlas in world units, made of frames tiles one sphere diameter wide
            // each. For example, radius 1 and 8 frames give 16.
            float iSize = sphericalShot.radius * sphericalShot.frames * 2F;

            var rect = new Rect(0, 0, bindings[0].OutputRenderTexture.width, bindings[0].OutputRenderTexture.height);

            cmd.SetViewport(rect);

            var counter = sphericalShot.snapshots.Length;

            var views = new Matrix4x4[counter];
            for (int i = 0; i < counter; i++)
            {
                var s = sphericalShot.snapshots[i];

                // Default rendering pipeline
                Vector3 from = s.from;
                Vector3 to = s.to;
                Vector3 forward = (from - to).normalized;
                // Falls back to world right when the view direction is within about 8 degrees of
                // vertical (|dot| >= 0.99), where world up would make LookAt degenerate.
                Vector3 alignUp = ((Mathf.Abs(Vector3.Dot(Vector3.up, forward))) < 0.99F) ? Vector3.up : Vector3.right;
                var reverse = Matrix4x4.LookAt(from, to, alignUp);
                // LookAt gives the camera-to-world transform, and its inverse maps world space
                // into the snapshot's view.
                var model = reverse.inverse;

                // Shifts each view to its tile in the atlas. For example, with iSize 16, a tile
                // centred at uv (0.75, 0.5) gives offset (0.25, 0), a shift of 4 on x.
                Vector2 offset = s.uv.center - new Vector2(0.5f, 0.5f);
                var translation = Matrix4x4.Translate(new Vector3(offset.x * iSize, offset.y * iSize, 0)) * model;

                views[i] = translation;
            }

            // Destroys the previous bake's keyword materials before the table is rebuilt for this
            // bake.
            ClearUserBakingMaterials();
            foreach (var kv in userShaderBindings)
            {
                var reference = kv.Value;
                var referenceShader = reference.shader;
                var inputShader = kv.Key;
                var count = inputShader.GetPropertyCount();
                // Keeps, in the input shader's order, the property names that the bake shader also
                // declares.
                var commonPropertyIds = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    string id = inputShader.GetPropertyName(i);
                    if (referenceShader.FindPropertyIndex(id) >= 0)
                    {
                        commonPropertyIds.Add(id);
                    }
                }
                // Add can't meet a duplicate key here, because the keys come from a dictionary and
                // the table was just cleared.
                m_UserBakingMaterials.Add(inputShader, new BakingScene.MaterialBinding()
                {
                    bakeMaterial = reference,
                    materialsPerKeywords = new Dictionary<string, Material>(),
                    commonPropertyIds = commonPropertyIds
                });
            }

            // Half of iSize; for example, 8 for radius 1 and 8 frames.
            float z = sphericalShot.radius * sphericalShot.frames;
            scene.RenderMultiView(cmd, views, counter,
                0, sphericalShot.radius * 2f, z, m_UserBakingMaterials);

            // Dilation is skipped when settings.dilate is zero or negative; the mask is the target
            // listed as the alpha texture.
            if (dilateWidth > 0)
            {
                var mask = bindings[renderSettings.AlphaTextureIndex].OutputRenderTexture;
                var rts = new RenderTexture[bindings.Length];
                for (int j = 0; j < bindings.Length; j++)
                {
                    rts[j] = bindings[j].OutputRenderTexture;
                }
                DilateOutputs(cmd, rts, mask, dilateWidth);
            }

            // Convert Depth
            var depth = bindings[renderSettings.DepthTextureIndex].OutputRenderTexture;

            // The depth target holds depth in alpha. It is copied into the red of a 16-bit
            // temporary and then converted back into alpha only, leaving that target's colour
            // untouched.
            cmd.GetTemporaryRT(m_RawDepthRTId, depth.width, depth.height, 0, FilterMode.Point, GraphicsFormat.R16_UNorm);
            cmd.Blit(depth, m_RawDepthRTId, m_BlitAlphaToRedMaterial);
            cmd.Blit(m_RawDepthRTId, depth, m_ConvertDepthMaterial);
            cmd.ReleaseTemporaryRT(m_RawDepthRTId);
        }

        /// <summary>
        /// Ids of temporaries that are requested and released within one recorded bake.
        /// </summary>
        private static readonly int m_RawDepthRTId = Shader.PropertyToID("RawDepth");

        private static readonly int m_DilatedColorRTId = Shader.PropertyToID("DilatedColorRT");
        private static readonly int m_DilatedMaskRTId = Shader.PropertyToID("DilatedMaskRT");
        private static readonly int m_SaveMaskRTId = Shader.PropertyToID("SavedMaskRT");
        private static readonly int m_MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int m_MaskTexId = Shader.PropertyToID("_MaskTex");
        /// <summary>
        /// Grows each target's colour outward over dilationWidth passes, guided by the mask in
        /// maskTexture's alpha, and every target starts from the same original mask. All targets
        /// must match the mask's size, which the asserts check. For example, dilationWidth 16
        /// records 16 fullscreen draws and 32 blits per target.
        /// </summary>
        private void DilateOutputs(CommandBuffer cmd, RenderTexture[] rts, RenderTexture maskTexture, int dilationWidth = 16)
        {
            // A missing mask falls back to the first target's alpha.
            if (!maskTexture)
            {
                maskTexture = rts[0];
            }

            m_PropertyBlock.Clear();
            // The mask is saved because every pass overwrites it with the grown mask, and it has
            // to be restored for each target.
            cmd.GetTemporaryRT(m_SaveMaskRTId, maskTexture.width, maskTexture.height, 0, FilterMode.Point, GraphicsFormat.R8_UNorm);
            cmd.GetTemporaryRT(m_DilatedMaskRTId, maskTexture.width, maskTexture.height, 0, FilterMode.Point, GraphicsFormat.R8_UNorm);

            // Save mask
            cmd.Blit(maskTexture, m_SaveMaskRTId, m_BlitAlphaToRedMaterial);

            var mrts = new RenderTargetIdentifier[2];
            // The first target owns the shared depth buffer, so the dilation MRT reuses it.
            var depth = rts[0].depthBuffer;

            for (int j = 0; j < rts.Length; j++)
            {
                var color = rts[j];
                Assert.AreEqual(color.width, maskTexture.width, "All render targets should have the same dimension");
                Assert.AreEqual(color.height, maskTexture.height, "All render targets should have the same dimension");

                cmd.GetTemporaryRT(m_DilatedColorRTId, color.width, color.height, 0, FilterMode.Point, color.graphicsFormat);

                m_PropertyBlock.SetTexture(m_MainTexId, color);
                m_PropertyBlock.SetTexture(m_MaskTexId, maskTexture);
                mrts[0] = m_DilatedColorRTId;
                mrts[1] = m_DilatedMaskRTId;

                for (int i = 0; i < dilationWidth; ++i)
                {
                    // Warning: the color buffer is in an MRT but the mask is not passed in the pass description
                    // This may cause troubles in some cases (it depends of the driver and platform)
                    cmd.SetRenderTarget(mrts, depth);
                    // Three vertices draw one fullscreen triangle that writes the dilated colour
                    // and the dilated mask together.
                    cmd.DrawProcedural(Matrix4x4.identity, m_DilateMaterial, (int)ShaderPass.DrawFullscreen, MeshTopology.Triangles, 3, 1, m_PropertyBlock);

                    // Both results are copied back so the next pass grows one more step from them;
                    // the mask returns to alpha through the red-to-alpha material.
                    cmd.Blit(m_DilatedColorRTId, color);
                    cmd.Blit(m_DilatedMaskRTId, maskTexture, m_BlitRedToAlphaMaterial);
                }

                cmd.ReleaseTemporaryRT(m_DilatedColorRTId);
                // Restores the saved mask so the next target starts from the original coverage
                // rather than from this target's grown mask.
                cmd.Blit(m_SaveMaskRTId, maskTexture, m_BlitRedToAlphaMaterial);
            }

            cmd.ReleaseTemporaryRT(m_DilatedMaskRTId);
            cmd.ReleaseTemporaryRT(m_SaveMaskRTId);
        }
    }
}
