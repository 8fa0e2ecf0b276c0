// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.SourceMeta): facts about an asset's source file.
namespace Colossal.IO.AssetDatabase
{
    public struct SourceMeta
    {
        /// <summary>Lower-case, with the dot: ".png".</summary>
        public string extension;
    }
}
