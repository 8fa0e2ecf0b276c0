using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Native;

namespace Colossal.AssetPipeline.PostProcessors
{
    public static class PPUtils
    {
        /// <summary>
        /// Builds a report label of the type name plus its I*PostProcessor interfaces. simple gives
        /// short names; otherwise the full type names are used.
        /// </summary>
        public static string GetPostProcessorString(this System.Type type, bool simple = true)
        {
            IEnumerable<System.Type> ppTypes = type.GetInterfaces().Where(x=>(x.Name.StartsWith("I") && x.Name.EndsWith("PostProcessor")));

            if (simple)
            {
                IEnumerable<string> names = ppTypes.Select(x => x.Name);
                return type.Name + " [" + string.Join(",", names) + "]";
            }
            
            return type.Name + " [" + string.Join(",", ppTypes) + "]";
        }
    }
}
