// Stand-in for the Unity engine (UnityEngine.Screen): the size of the player window; a host sets it with SetResolution (the full-screen flag is ignored).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
