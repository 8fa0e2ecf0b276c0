// Stand-in for the Unity engine (UnityEngine.Rendering.IndexFormat, MeshUpdateFlags): the index size of a mesh and the checks a mesh update may skip.
using System;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }
}
