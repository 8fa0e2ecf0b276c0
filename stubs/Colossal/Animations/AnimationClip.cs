// Stand-in for the maker's animation library (Colossal.Animations.AnimationClip): an animation with the bone hierarchy it drives.
namespace Colossal.Animations
{
    public class AnimationClip
    {
        private string m_Name;

        /// <summary>Parent index of each bone.</summary>
        public int[] m_BoneHierarchy;

        public Animation m_Animation;

        /// <summary>The name given, else the animation's name.</summary>
        public string name
        {
            get => m_Name ?? m_Animation?.name;
            set => m_Name = value;
        }
    }
}
