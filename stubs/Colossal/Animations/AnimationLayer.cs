// Stand-in for the maker's animation library (Colossal.Animations.AnimationLayer): the body layer an animation plays on (-1 for none).
namespace Colossal.Animations
{
    public enum AnimationLayer
    {
        Lipsyncing = 0,
        HeadLayer = 1,
        AbdomenLayer = 2,
    }
}
