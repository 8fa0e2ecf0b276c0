// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.ImageAsset): a bitmap image file (.png, .jpg, .jpeg).
namespace Colossal.IO.AssetDatabase
{
    public class ImageAsset : FileAsset
    {
        public ImageAsset(AssetDatabase database, string relativePath)
            : base(database, relativePath)
        {
        }
    }
}
