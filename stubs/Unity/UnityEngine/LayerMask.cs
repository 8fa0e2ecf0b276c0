// Stand-in for the Unity engine (UnityEngine.LayerMask): the built-in layer names.
namespace UnityEngine
{
    /// <summary>
    /// Layer 3 has no name here, so its null entry never matches; unknown names give -1.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] s_BuiltinLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_BuiltinLayers.Length; i++)
            {
                if (s_BuiltinLayers[i] != null && s_BuiltinLayers[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
