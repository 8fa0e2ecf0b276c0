// Stand-in for the Unity engine (UnityEngine.Rendering.RenderTargetIdentifier): names a render target by built-in type, property id or texture.
namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType m_Type;
        private readonly int m_NameID;
        private readonly Texture m_Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            m_Type = type;
            m_NameID = -1;
            m_Texture = null;
        }

        public RenderTargetIdentifier(int nameID)
        {
            m_Type = BuiltinRenderTextureType.PropertyName;
            m_NameID = nameID;
            m_Texture = null;
        }

        public RenderTargetIdentifier(Texture tex)
        {
            // Here a null texture gets type BindableTexture; Unity gives it type None.
            m_Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture;
            m_NameID = -1;
            m_Texture = tex;
        }

        // The render texture this names, when it names one.
        internal RenderTexture renderTexture => m_Texture as RenderTexture;

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(buf.m_Texture);

        public override string ToString() => m_Texture != null ? $"{m_Type} {m_Texture.name}" : $"{m_Type} {m_NameID}";
    }
}
