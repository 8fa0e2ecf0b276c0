// Stand-in for the Unity engine (UnityEngine.QualitySettings, ColorSpace): the project renders in linear colour space.
namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
}
