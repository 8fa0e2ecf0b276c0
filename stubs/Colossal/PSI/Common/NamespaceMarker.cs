// Stand-in for the maker's platform library (Colossal.PSI.Common): only the namespace is named by the callers' usings.
namespace Colossal.PSI.Common
{
    internal static class NamespaceMarker
    {
    }
}
