// Stand-in for the maker's core library: the marker type that lets `init` accessors compile on netstandard2.1.
namespace System.Runtime.CompilerServices
{
    public static class IsExternalInit
    {
    }
}
