// Stand-in for the maker's reflection library (Colossal.Reflection.ReflectionUtils): type scans over the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Colossal.Reflection
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// Every type in the loaded assemblies that derives from or implements T (T itself left out);
        /// abstract classes and interfaces only when includeAbstract.
        /// </summary>
        public static IEnumerable<Type> GetAllTypesDerivedFrom<T>(bool includeAbstract)
        {
            Type baseType = typeof(T);
            List<Type> result = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                foreach (Type type in GetTypes(assembly))
                {
                    if (type != baseType && baseType.IsAssignableFrom(type) && (includeAbstract || !(type.IsAbstract || type.IsInterface)))
                    {
                        result.Add(type);
                    }
                }
            }
            return result;
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
