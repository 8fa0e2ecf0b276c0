// Stand-in for Coherent Gameface (cohtml.Library): the loader of the library's native modules; the stand-in has none to load.
namespace cohtml
{
    public static class Library
    {
        public static void LoadModuleDependencies()
        {
        }
    }
}
