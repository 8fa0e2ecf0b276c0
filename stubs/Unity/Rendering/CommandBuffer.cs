// Stand-in for the Unity engine (UnityEngine.Rendering.CommandBuffer, CommandBufferPool): a list of rendering commands. Draws and blits record nothing; only the choice of render target and its clears are kept, and run when the buffer is executed.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public class CommandBuffer : IDisposable
    {
        private readonly List<Action> m_Commands = new List<Action>();
        private RenderTexture m_Target;

        public string name { get; set; } = "Unnamed command buffer";

        public void Clear()
        {
            m_Commands.Clear();
        }

        public void Release()
        {
            m_Commands.Clear();
        }

        public void Dispose()
        {
            Release();
        }

        internal void Execute()
        {
            foreach (var command in m_Commands)
            {
                command();
            }
            m_Target = null;
        }

        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction)
        {
            RenderTexture texture = rt.renderTexture;
            m_Commands.Add(() => m_Target = texture);
        }

        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            // Unity binds every colour target and the depth target; this stub keeps only the first
            // colour texture and ignores depth.
            RenderTexture texture = colors != null && colors.Length > 0 ? colors[0].renderTexture : null;
            m_Commands.Add(() => m_Target = texture);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1F)
        {
            // A clear with clearColor false records nothing here, so a depth-only clear has no
            // effect; Unity clears depth to the given value.
            if (clearColor)
            {
                m_Commands.Add(() =>
                {
                    RenderTexture target = m_Target ?? RenderTexture.active;
                    if (target != null)
                    {
                        target.clearColor = backgroundColor;
                    }
                });
            }
        }

        public void SetViewport(Rect pixelRect)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null)
        {
        }

        /// <summary>
        /// Unity allocates a temporary render texture under nameID; this stub allocates nothing,
        /// and ReleaseTemporaryRT has nothing to free.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format)
        {
        }

        public void ReleaseTemporaryRT(int nameID)
        {
        }
    }

    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_Pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get(string name)
        {
            CommandBuffer cmd = s_Pool.Count > 0 ? s_Pool.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Pool.Push(buffer);
        }
    }
}
