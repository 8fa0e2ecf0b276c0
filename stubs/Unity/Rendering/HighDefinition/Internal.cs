// Stand-in for the High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition.Internal): the namespace the pipeline's internal helpers live in; the callers import it but use none of them.
namespace UnityEngine.Rendering.HighDefinition.Internal
{
    internal static class InternalNamespace
    {
    }
}
