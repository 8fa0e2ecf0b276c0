// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.Internal): picks the asset type of a file by its extension.
using System.IO;

namespace Colossal.IO.AssetDatabase.Internal
{
    public static class AssetFactory
    {
        /// <summary>.png/.jpg/.jpeg: ImageAsset; .ttf/.otf: FontAsset; .tga: TextureAsset; anything else: FileAsset.</summary>
        public static FileAsset Create(AssetDatabase database, string relativePath)
        {
            switch (Path.GetExtension(relativePath).ToLowerInvariant())
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                    return new ImageAsset(database, relativePath);
                case ".ttf":
                case ".otf":
                    return new FontAsset(database, relativePath);
                case ".tga":
                    return new TextureAsset(database, relativePath);
                default:
                    return new FileAsset(database, relativePath);
            }
        }
    }
}
