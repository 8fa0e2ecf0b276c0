// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.AssetData): base of the assets a database serves.
namespace Colossal.IO.AssetDatabase
{
    public abstract class AssetData : IAssetData
    {
        protected AssetData(AssetDatabase database, string relativePath)
        {
            this.database = database;
            this.relativePath = relativePath;
            uri = AssetDatabase.kScheme + "://" + database.hostname + "/" + AssetDatabase.EscapePath(relativePath);
            Hash128 guid = new Hash128();
            guid.Calculate(database.hostname + "/" + relativePath);
            id = new Identifier(guid);
            name = System.IO.Path.GetFileNameWithoutExtension(relativePath);
        }

        public string uri { get; }

        public AssetDatabase database { get; }

        public Identifier id { get; }

        public string name { get; }

        /// <summary>The path under the database root, '/' separated.</summary>
        internal string relativePath { get; }

        public override string ToString() => uri;
    }
}
