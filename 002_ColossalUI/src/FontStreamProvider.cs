/*
 * Three font sources, each returning a Colossal.UI.StreamReader, which takes precedence over the
 * System.IO type inside this namespace. The sources are an asset-database font asset's read
 * stream, a file path, and a byte window of a larger package file. Each call opens a new stream,
 * so every reader returned is separate.
 */
using Colossal.IO.AssetDatabase;
using System.IO;

namespace Colossal.UI
{
    public class AssetDatabaseFontProvider : IFontStreamProvider
    {
        private readonly FontAsset m_FontAsset;

        public AssetDatabaseFontProvider(FontAsset fontAsset)
        {
            m_FontAsset = fontAsset;
        }

        public StreamReader GetStreamReader()
        {
            return new StreamReader(m_FontAsset.GetReadStream());
        }
    }

    public class FileSystemFontProvider : IFontStreamProvider
    {
        private readonly string m_Path;

        public FileSystemFontProvider(string path)
        {
            m_Path = path;
        }

        public StreamReader GetStreamReader()
        {
            return new StreamReader(m_Path);
        }
    }

    public class PackagedFontProvider : IFontStreamProvider
    {
        private readonly string m_Path;
        private readonly long m_Offset;
        private readonly long m_Size;

        public PackagedFontProvider(string path, long offset, long size)
        {
            m_Path = path;
            m_Offset = offset;
            m_Size = size;
        }

        public StreamReader GetStreamReader()
        {
            // Opens the whole package file on every call and passes it to SubStream with the
            // stored offset and size, so each reader holds its own file handle.
            Stream subStream = new SubStream(File.OpenRead(m_Path), m_Offset, m_Size, false);

            return new StreamReader(subStream);
        }
    }
}
