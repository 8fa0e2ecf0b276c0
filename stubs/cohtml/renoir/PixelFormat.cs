// Stand-in for Coherent Gameface (renoir.PixelFormat): the pixel formats of the renderer's textures.
namespace renoir
{
    public enum PixelFormat
    {
        Unknown,
        R8G8B8A8,
        R8G8B8A8_SRGB,
        B8G8R8A8,
        B8G8R8A8_SRGB,
        R16G16B16A16F
    }
}
