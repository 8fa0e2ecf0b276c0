// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.IAssetData): what every asset of a database has.
namespace Colossal.IO.AssetDatabase
{
    public interface IAssetData
    {
        /// <summary>assetdb://&lt;host&gt;/&lt;relative path&gt;</summary>
        string uri { get; }

        AssetDatabase database { get; }

        Identifier id { get; }
    }
}
