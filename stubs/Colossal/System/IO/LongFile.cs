// Stand-in for the maker's IO library (System.IO.LongFile): file access for long paths, handed on to System.IO.File.
using System.Text;

namespace System.IO
{
    public static class LongFile
    {
        public static bool Exists(string path) => File.Exists(path);

        public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public static string[] ReadAllLines(string path) => File.ReadAllLines(path, Encoding.UTF8);

        public static string ReadAllText(string path) => File.ReadAllText(path, Encoding.UTF8);

        public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);
    }
}
