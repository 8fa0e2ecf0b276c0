// Stand-in for the maker's IO library (System.IO.LongDirectory): directory listing for long paths, handed on to System.IO.Directory.
using System.Collections.Generic;

namespace System.IO
{
    public static class LongDirectory
    {
        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern) => Directory.EnumerateDirectories(path, searchPattern);

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern) => Directory.EnumerateFiles(path, searchPattern);
    }
}
