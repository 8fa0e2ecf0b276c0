// Stand-in for the maker's animation library (Colossal.Animations.AnimationType): the space an animation's transforms are in.
namespace Colossal.Animations
{
    public enum AnimationType
    {
        Local,
    }
}
