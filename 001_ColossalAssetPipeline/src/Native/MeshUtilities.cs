/*
 * Gives the byte size of one component of a Unity vertex attribute format, as an extension method;
 * multiplied by the dimension it gives the attribute's width, so a Float16 attribute of dimension
 * 4 takes 8 bytes.
 */
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.Native
{
    public static class MeshUtilities
    {
        /// <summary>Bytes of one component in the format.</summary>
        public static int FormatToSize(this VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    return 2;
                // Every format not listed above, such as the 8-bit UNorm8, SNorm8, UInt8 and
                // SInt8, counts as one byte.
                default:
                    return 1;
            }
        }
    }
}
