namespace Colossal.AssetPipeline.PostProcessors.AnimationBaking
{
    /// <summary>
    /// Named only by a using in Settings.cs; it has no members yet.
    /// </summary>
    public class AnimationBakingPostProcessor
    {
    }
}
