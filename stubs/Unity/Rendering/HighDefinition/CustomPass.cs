// Stand-in for the High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition.CustomPass, CustomPassInjectionPoint, CustomPassContext, HDCamera): a user pass the pipeline sets up once, executes for each camera of a frame (see EngineLoop.Tick) and cleans up with its volume.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum CustomPassInjectionPoint
    {
        BeforeRendering = 0,
        AfterOpaqueDepthAndNormal = 5,
        AfterOpaqueAndSky = 6,
        BeforePreRefraction = 4,
        BeforeTransparent = 1,
        BeforePostProcess = 2,
        AfterPostProcess = 3,
    }

    // The camera as the pipeline sees it; one per camera.
    public class HDCamera
    {
        private static readonly Dictionary<Camera, HDCamera> s_Cameras = new Dictionary<Camera, HDCamera>();

        public readonly Camera camera;

        private HDCamera(Camera camera)
        {
            this.camera = camera;
        }

        internal static HDCamera GetOrCreate(Camera camera)
        {
            if (!s_Cameras.TryGetValue(camera, out HDCamera hdCamera))
            {
                hdCamera = new HDCamera(camera);
                s_Cameras.Add(camera, hdCamera);
            }
            return hdCamera;
        }
    }

    public struct CustomPassContext
    {
        public readonly ScriptableRenderContext renderContext;
        public readonly CommandBuffer cmd;
        public readonly HDCamera hdCamera;
        public readonly MaterialPropertyBlock propertyBlock;

        internal CustomPassContext(ScriptableRenderContext renderContext, CommandBuffer cmd, HDCamera hdCamera, MaterialPropertyBlock propertyBlock)
        {
            this.renderContext = renderContext;
            this.cmd = cmd;
            this.hdCamera = hdCamera;
            this.propertyBlock = propertyBlock;
        }
    }

    [Serializable]
    public abstract class CustomPass
    {
        public enum TargetBuffer
        {
            Camera = 0,
            Custom = 1,
            None = 2,
        }

        private readonly MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();
        private bool m_IsSetup;

        public string name { get; set; } = "Custom Pass";

        public bool enabled { get; set; } = true;

        public ClearFlag clearFlags { get; set; }

        public TargetBuffer targetColorBuffer { get; set; }

        public TargetBuffer targetDepthBuffer { get; set; }

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected virtual void Execute(CustomPassContext ctx)
        {
        }

        protected virtual void Cleanup()
        {
        }

        /// <summary>
        /// HDRP binds targetColorBuffer and targetDepthBuffer and applies clearFlags before
        /// Execute; this Run ignores those three properties and passes the command buffer on
        /// unchanged.
        /// </summary>
        internal void Run(ScriptableRenderContext renderContext, CommandBuffer cmd, HDCamera hdCamera)
        {
            if (!m_IsSetup)
            {
                Setup(renderContext, cmd);
                m_IsSetup = true;
            }
            m_PropertyBlock.Clear();
            Execute(new CustomPassContext(renderContext, cmd, hdCamera, m_PropertyBlock));
        }

        internal void RunCleanup()
        {
            if (m_IsSetup)
            {
                Cleanup();
                m_IsSetup = false;
            }
        }
    }
}
