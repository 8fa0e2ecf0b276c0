// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.FontAsset): a font file (.ttf, .otf).
namespace Colossal.IO.AssetDatabase
{
    public class FontAsset : FileAsset
    {
        public FontAsset(AssetDatabase database, string relativePath)
            : base(database, relativePath)
        {
        }
    }
}
