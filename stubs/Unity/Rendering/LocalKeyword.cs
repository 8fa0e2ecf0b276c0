// Stand-in for the Unity engine (UnityEngine.Rendering.LocalKeyword, ShaderPropertyType): a shader keyword by name in the space of one shader, and the kinds of shader property.
namespace UnityEngine.Rendering
{
    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name)
        {
            this.name = name;
            isValid = shader != null && !string.IsNullOrEmpty(name);
        }

        public string name { get; }

        public bool isValid { get; }

        public override string ToString() => name;
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }
}
