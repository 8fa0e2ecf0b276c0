using Colossal.IO.AssetDatabase;

namespace Colossal.UI
{
    public static class UIExtensions
    {
        public const string kPlaceholderIcon = "Media/Placeholder.svg";
        public static string ToUri(this IAssetData asset)
        {
            if (asset == null)
            {
                return kPlaceholderIcon;
            }
            // We have to use uri first if it's assigned
            return asset.uri != null ? asset.uri : $"assetdb://{asset.database.hostname}/{asset.id.guid}";
        }

        public static string ToGlobalUri(this AssetData asset)
        {
            // Unlike ToUri, this always uses the global database's host name, whichever database
            // holds the asset, and ignores asset.uri.
            return asset == null ? kPlaceholderIcon : $"assetdb://{AssetDatabase.global.hostname}/{asset.id.guid}";
        }

        public static bool TryGetImageAsset(string uri, out FileAsset fileAsset)
        {
            fileAsset = null;
            if (uri == null || !uri.StartsWith("assetdb://"))
            {
                return false;
            }
            if (AssetDatabase.global.TryGetAsset(uri, out fileAsset))
            {
                SourceMeta meta = fileAsset.GetMeta();
                // Counts as an image if it is an ImageAsset or its source extension is .gif or
                // .svg. Other file assets that are found still return false, with fileAsset left
                // set.
                if ((fileAsset is ImageAsset) || meta.extension == ".gif" || meta.extension == ".svg")
                {
                    return true;
                }
            }

            return false;
        }

        public static string ResolveUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return kPlaceholderIcon;
            }
            // URIs for any other host or scheme pass through unchanged. Global-host URIs are
            // rewritten through ToUri, which may return the asset's own uri or its own database
            // host.
            if (!uri.StartsWith($"assetdb://{AssetDatabase.global.hostname}/"))
            {
                return uri;
            }
            return AssetDatabase.global.GetAsset(uri).ToUri();
        }

        public static string ToUri(this TextureAsset asset, TextureAsset fallbackAsset = null, int mipBias = 0)
        {
            string query = string.Empty;

            // For mipBias 2 the suffix is "?mipBias=2"; with 0 no query is added to any branch
            // except the placeholder, which never gets one.
            if (mipBias != 0)
            {
                query = $"?mipBias={mipBias}";
            }

            // A null asset uses the fallback's uri with the same query, or the placeholder path
            // without a query.
            if (asset == null)
            {
                if (fallbackAsset != null)
                {
                    return fallbackAsset.uri + query;
                }
                else
                {
                    return kPlaceholderIcon;
                }
            }

            if (asset.uri != null)
            {
                return asset.uri + query;
            }
            else
            {
                return $"assetdb://{asset.database.hostname}/{asset.id.guid}{query}";
            }
        }
    }
}
