// Stand-in for the maker's IO library (Colossal.IO.PathUtils): paths in URI form.
namespace Colossal.IO
{
    public static class PathUtils
    {
        /// <summary>The path with every '\' turned into '/', e.g. "C:\Proj\Art" gives "C:/Proj/Art".</summary>
        public static string ToURI(this string path)
        {
            return path?.Replace('\\', '/');
        }
    }
}
