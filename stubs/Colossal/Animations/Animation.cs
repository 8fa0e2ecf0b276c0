// Stand-in for the maker's animation library (Colossal.Animations.Animation): sampled bone transforms, frame-major.
using Unity.Mathematics;

namespace Colossal.Animations
{
    public class Animation
    {
        public struct ElementRaw
        {
            public float3 position;
            public float4 rotation;
        }

        public string name;
        public AnimationType type;
        public AnimationLayer layer;
        public int[] shapeIndices;
        public int[] boneIndices;
        public int frameRate;
        public int frameCount;

        /// <summary>The samples given to SetElements: frameCount times the bone count.</summary>
        public ElementRaw[] elements { get; private set; }

        public void SetElements(ElementRaw[] elements)
        {
            this.elements = elements;
        }
    }
}
