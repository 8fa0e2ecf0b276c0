/*
 * Measures the gap between two axis-aligned boxes: each axis where they are apart adds its squared
 * gap, and the result is the square root of the sum, or zero when they overlap or touch.
 */
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    public static class Utils
    {
        public static float ClosestDistance(Bounds a, Bounds b)
        {
            var distance = 0.0f;

            var boundsMin = a.min;
            var boundsMax = a.max;
            var otherBoundsMin = b.min;
            var otherBoundsMax = b.max;
            for (var i = 0; i < 3; i++)
            {
                // Example: a spans x 0..1 and b spans x 3..4 while y and z overlap, so only x adds
                // (3-1)² = 4 and the result is 2.
                if (boundsMin[i] > otherBoundsMax[i])
                {
                    var temp = otherBoundsMax[i] - boundsMin[i];
                    distance += temp * temp;
                    continue;
                }

                if (otherBoundsMin[i] > boundsMax[i])
                {
                    var temp = boundsMax[i] - otherBoundsMin[i];
                    distance += temp * temp;
                }
            }

            if (distance > 0)
            {
                distance = Mathf.Sqrt(distance);
            }

            return distance;
        }
    }
}
