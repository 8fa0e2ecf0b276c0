using Unity.Collections.LowLevel.Unsafe;
using static Unity.Mathematics.math;
using Unity.Mathematics;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public static class TriangleRaster
    {
        // Subpixel precision in the x/y space.
        // 8 bits gives 1/256 precision. Accumulators therefore still require 24.8 precision (8+8 = 16).
        // xMin and xMax are float coordinates of the triangle corners in the normalized [0,1] space
        // so the required precision after rasterization is +/-0.5pixels. However, because the left and right
        // edges of the triangle are intersected with lines, calculating their intersection requires additional precision.
        // 12 bits of subpixel precision gives us a max width of 2048 which seems reasonable...
        const int kSubpixelBits = 8;
        const int kSubpixelScale = 1 << kSubpixelBits;

        /// <summary>
        /// Defines a pixel shader which shades a single pixel of a triangle.
        /// </summary>
        public interface IShader
        {
            void Execute(int x, int y, int yTimesWidth);
        }

        /// <summary>
        /// Calls Execute once for each pixel whose centre lies inside the triangle; pt0..pt2 are in
        /// normalized [0,1] space and the triangle's winding does not matter.
        /// </summary>
        public static void DrawTriangle<T>(this T shader, int width, int height, float2 pt0, float2 pt1, float2 pt2) where T : struct, IShader
        {
            // Convert all points to fixed point...
            int2 p0 = PointToFixed(pt0, width, height);
            int2 p1 = PointToFixed(pt1, width, height);
            int2 p2 = PointToFixed(pt2, width, height);

            // Handle non-trivial rejection here
            var det = Det2x2Fixed(p1.x - p0.x, p2.x - p0.x, p1.y - p0.y, p2.y - p0.y);
            // A zero determinant means a degenerate triangle, which covers no pixels.
            if (det == 0)
                return;

            // If triangle is clockwise/anticlockwise, then swap p0 and p1. This simplifies subsequent calculations
            if (det < 0)
                (p1, p0) = (p0, p1);   // swap

            // Clamp bounding box to screen and then count the number of pixel
            int2 boundMin = max(FixedCeil(Min3(p0, p1, p2)), int2(0,0));
            // Clamping to the grid keeps x in [0,width) and y in [0,height) before Execute is
            // called.
            int2 boundMax = min(FixedCeil(Max3(p0, p1, p2)), int2(width, height));

            // Simple reject zero area
            if (boundMin.x >= boundMax.x || boundMin.y >= boundMax.y)
                return;

            // Edges
            int2 e0 = p1 - p0;
            int2 e1 = p2 - p1;
            int2 e2 = p0 - p2;

            // Initial scanline - offset to the bound pixel center
            int alpha0 = (int)Det2x2FillConvention(e0.x, (boundMin.x << kSubpixelBits) - p0.x,
                                                   e0.y, (boundMin.y << kSubpixelBits) - p0.y);
            int alpha1 = (int)Det2x2FillConvention(e1.x, (boundMin.x << kSubpixelBits) - p1.x,
                                                   e1.y, (boundMin.y << kSubpixelBits) - p1.y);
            int alpha2 = (int)Det2x2FillConvention(e2.x, (boundMin.x << kSubpixelBits) - p2.x,
                                                   e2.y, (boundMin.y << kSubpixelBits) - p2.y);

            for (int y = boundMin.y; y < boundMax.y; ++y)
            {
                int yTimesWidth = y * width;
                int currAlpha0 = alpha0;
                int currAlpha1 = alpha1;
                int currAlpha2 = alpha2;

                for (int x = boundMin.x; x < boundMax.x; ++x)
                {
                    // All three values are non-negative only when the sign bit is clear in every
                    // one, so one OR does the inside test.
                    if ((currAlpha0 | currAlpha1 | currAlpha2) >= 0)
                    {
                        shader.Execute(x, y, yTimesWidth);
                    }

                    // One step to the right
                    currAlpha0 -= e0.y;
                    currAlpha1 -= e1.y;
                    currAlpha2 -= e2.y;
                }

                // One step down
                alpha0 += e0.x;
                alpha1 += e1.x;
                alpha2 += e2.x;
            }
        }

        static long Det2x2Fixed(int a, int b, int c, int d)
        {
            // The shift by kSubpixelBits keeps a single subpixel scale; the long product prevents
            // overflow of the 16.8 inputs.
            return (((long)a * (long)d) - ((long)b * (long)c)) >> kSubpixelBits;
        }

        static long Det2x2FillConvention(int a, int b, int c, int d)
        {
            // Same as Det2x2Fixed except reject exactly zero as being outside the triangle

            var res = ((long)a * d) - ((long)b * c);

            // Are we on the top or the left? (do the rounding)
            if ((c > 0) || ((c == 0) && (a <= 0)))
            {
                res--;
            }

            return res >> kSubpixelBits;
        }

        /// <summary>
        /// The 0.5 pixel offset moves pixel centres onto integer coordinates, and the added 0.5
        /// rounds toward the nearest value for non-negative input, e.g. x=2.75 gives
        /// (2.25*256)+0.5=576.5, which becomes 576.
        /// </summary>
        static int FloatToFixed(float x) { return (int)(((x - 0.5f) * kSubpixelScale) + 0.5f); }

        /// <summary>
        /// Rounds up to a whole pixel, e.g. 257 (just over 1.0) becomes 2 and 256 stays 1.
        /// </summary>
        static int2 FixedCeil(int2 x) { return (x + kSubpixelScale - 1) >> kSubpixelBits; }
                                           
        static int2 PointToFixed(float2 p, float width, float height) 
        {
            p.x *= width;
            p.y *= height;
            return int2(FloatToFixed(p.x), FloatToFixed(p.y));
        }

        static int2 Min3(int2 a, int2 b, int2 c)
        {
            return min(min(a, b), c);
        }

        static int2 Max3(int2 a, int2 b, int2 c)
        {
            return max(max(a, b), c);
        }
    }
}
