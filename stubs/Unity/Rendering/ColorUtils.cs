// Stand-in for the Unity render pipeline core (UnityEngine.Rendering.ColorUtils): colour helpers.
namespace UnityEngine.Rendering
{
    public static class ColorUtils
    {
        // Relative luminance of a linear colour, with the Rec. 709 weights.
        public static float Luminance(in Color color) => color.r * 0.2126729F + color.g * 0.7151522F + color.b * 0.072175F;
    }
}
