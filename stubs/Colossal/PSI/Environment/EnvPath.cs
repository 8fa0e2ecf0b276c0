// Stand-in for the maker's platform library (Colossal.PSI.Environment.EnvPath): well-known folders of the game install.
namespace Colossal.PSI.Environment
{
    public static class EnvPath
    {
        /// <summary>The game's content folder: UnityEngine.Application.dataPath, as '/' separated path.</summary>
        public static readonly string kContentPath = UnityEngine.Application.dataPath?.Replace('\\', '/');
    }
}
