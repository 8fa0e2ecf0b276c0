/*
 * Keeps one shared reader, created on first use. It opens a file at its full path, returning null
 * when no file exists, and Dispose clears the instance so the next use creates a fresh one.
 */
using System.IO;
using cohtml.Net;

namespace Colossal.UI
{
    public class FileReader : UnityFileSystemReader
    {
        static FileReader m_Instance;

        public static FileReader Reader
        {
            get { return m_Instance ?? (m_Instance = new FileReader()); }
        }

        public override void Dispose()
        {
            base.Dispose();
            m_Instance = null;
        }

        public override UnitySyncStreamReader OpenFile(string path)
        {
            path = NormalizePath(path);
            return File.Exists(path) ? new StreamReader(path) : null;
        }

        string NormalizePath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
