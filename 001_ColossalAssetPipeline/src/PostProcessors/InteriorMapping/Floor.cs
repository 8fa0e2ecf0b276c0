using System.Linq;
using Colossal.Logging;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    // Stores information about a floor level of a building
    public class Floor
    {
        public UnityEngine.Bounds bounds { get; private set; }

        // Create floor from building
        public Floor(UnityEngine.Bounds buildingBounds, float minHeight, float maxHeight)
        {
            // Keeps the building's horizontal footprint and replaces only the vertical range.
            buildingBounds.min = new Vector3(buildingBounds.min.x, minHeight, buildingBounds.min.z);
            buildingBounds.max = new Vector3(buildingBounds.max.x, maxHeight, buildingBounds.max.z);

            this.bounds = buildingBounds;
        }
        
        // Special floor, not associated with a window (a roof, basement slice)
        public Floor(UnityEngine.Bounds floorBounds)
        {
            this.bounds = floorBounds;
        }
    }
}
