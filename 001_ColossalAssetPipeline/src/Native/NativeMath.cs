using System;
using System.Runtime.InteropServices;

namespace Colossal.AssetPipeline.Native
{
    /// <summary>Binding to the native array conversions used to pack vertex attributes.</summary>
    public static class NativeMath
    {
        private const string kLibrary = "Colossal.AssetPipeline.Native";

        /// <summary>float3 normals into two SNorm16 octahedral coordinates each.</summary>
        [DllImport(kLibrary)]
        public static extern void ArrayNormalsToOctahedral(IntPtr src, int count, IntPtr dst);

        /// <summary>float4 tangents (w the bitangent sign) into 32 bits each.</summary>
        [DllImport(kLibrary)]
        public static extern void ArrayTangentsToOctahedral(IntPtr src, int count, IntPtr dst);

        /// <summary>count elements of srcDimension floats into dstDimension halves, zero padded.</summary>
        [DllImport(kLibrary)]
        public static extern void ArrayFloatToHalf(IntPtr src, int count, int srcDimension, IntPtr dst, int dstDimension);

        /// <summary>Rounds away the lowest bits of each float's mantissa, in place.</summary>
        [DllImport(kLibrary)]
        public static extern void ArrayFloatDropMantissaBits(IntPtr data, int count, int bits);
    }
}
