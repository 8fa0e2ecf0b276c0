using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    /// <summary>
    /// The set of views an impostor is baked from: frames x frames snapshots around a sphere, each
    /// owning one tile of the atlas.
    /// </summary>
    public class SphericalShot
    {
        public Snapshot[] snapshots;
        public ImpostorShape shape;
        public int frames;
        public float radius;
        public BoundingSphere sphereBounds;

        /// <summary>
        /// The cube that encloses sphereBounds, the same box the baked mesh gets as its bounds.
        /// </summary>
        public Bounds bounds => new Bounds(sphereBounds.position, Vector3.one * sphereBounds.radius * 2F);
    }
}
