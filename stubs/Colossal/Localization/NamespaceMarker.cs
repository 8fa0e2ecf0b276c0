// Stand-in for the maker's localization library (Colossal.Localization): only the namespace is named by the callers' usings.
namespace Colossal.Localization
{
    internal static class NamespaceMarker
    {
    }
}
