/*
 * An HDRP custom pass for game cameras whose UI view has backdrop filtering enabled. It draws a
 * full-screen blit with its material into a render target sized to that view. Whenever the target
 * is reallocated, the pass hands the new texture to the view. Setup creates the blit material from
 * a hidden shader, and Cleanup destroys it and releases the target.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Colossal.UI
{
    public class UIBlitPass : CustomPass
    {
        private RTHandle m_UserBackground;
        private Material m_BlitMaterial;

        protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
            m_BlitMaterial = CoreUtils.CreateEngineMaterial(Shader.Find("Hidden/BH/CustomPass/Blit"));
        }

        protected override void Cleanup()
        {
            CoreUtils.Destroy(m_BlitMaterial);

            if (m_UserBackground is not null)
            {
                m_UserBackground.Release();
                m_UserBackground = null;
            }
        }

        public bool RecreateTargetIfNeeded(UIView uiView)
        {
            // Reallocates when the view reports its background uninitialized, when no target
            // exists yet, or on a size change; for example, a view going from 1920x1080 to
            // 2560x1440 gets a new 2560x1440 target.
            if (uiView.isUserBackgroundInitialized is false
                || m_UserBackground is null
                || m_UserBackground.rt.width != uiView.width
                || m_UserBackground.rt.height != uiView.height)
            {
                if (m_UserBackground is not null)
                {
                    // The old handle is released before replacement so its GPU memory is not left
                    // allocated.
                    m_UserBackground.Release();
                }

                m_UserBackground = RTHandles.Alloc(uiView.width, uiView.height, slices: TextureXR.slices, dimension: TextureXR.dimension, colorFormat: GraphicsFormat.R8G8B8A8_UNorm, useDynamicScale: true, name: "UIUserBackground");
                return true;
            }
            return false;
        }

        protected override void Execute(CustomPassContext ctx)
        {
            if (ctx.hdCamera.camera.cameraType == CameraType.Game
                && UIManager.instance.TryGetViewForCamera(ctx.hdCamera, out var uiView)
                && uiView.enableBackdropFilter)
            {
                bool targetRecreated = RecreateTargetIfNeeded(uiView);

                ctx.propertyBlock.SetVector("_Scale", new Vector4(1f, 1f));

                HDUtils.DrawFullScreen(ctx.cmd, m_BlitMaterial, m_UserBackground, ctx.propertyBlock, 0);

                // The draw runs before the view is notified, so the new texture already holds
                // content when UpdateUserBackground receives it; an unchanged target is not passed
                // to the view again.
                if (targetRecreated)
                {
                    uiView.UpdateUserBackground(m_UserBackground.rt);
                }
            }
        }
    }
}
