namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// Marks the settings structs of importers and post-processors.
    /// </summary>
    public interface ISettings
    {
    }
}
