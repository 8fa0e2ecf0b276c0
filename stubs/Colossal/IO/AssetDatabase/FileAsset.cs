// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.FileAsset): an asset backed by a file under the database root.
using System.IO;

namespace Colossal.IO.AssetDatabase
{
    public class FileAsset : AssetData
    {
        public FileAsset(AssetDatabase database, string relativePath)
            : base(database, relativePath)
        {
        }

        internal string fullPath => Path.Combine(database.rootPath, relativePath);

        public Stream GetReadStream()
        {
            return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public SourceMeta GetMeta()
        {
            return new SourceMeta { extension = Path.GetExtension(relativePath).ToLowerInvariant() };
        }
    }
}
