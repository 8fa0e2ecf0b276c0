// Stand-in for the maker's JSON library: finds the type a "@type" name stands for among the loaded assemblies.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Colossal.Json
{
    internal static class TypeNames
    {
        private static readonly ConcurrentDictionary<string, Type> s_Cache = new ConcurrentDictionary<string, Type>();

        /// <summary>The name ToJSONString writes for a type: its full name (nested types joined with '+').</summary>
        public static string NameOf(Type type) => type.FullName;

        /// <summary>Resolves a full name (or assembly-qualified name); '.' is also accepted where a nested type has '+'.</summary>
        public static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (s_Cache.TryGetValue(name, out Type cached))
            {
                return cached;
            }
            Type type = Find(name);
            string candidate = name;
            for (int dot = candidate.LastIndexOf('.'); type == null && dot > 0; dot = candidate.LastIndexOf('.'))
            {
                candidate = candidate.Substring(0, dot) + "+" + candidate.Substring(dot + 1);
                type = Find(candidate);
            }
            if (type != null)
            {
                s_Cache[name] = type;
            }
            return type;
        }

        private static Type Find(string name)
        {
            Type type = Type.GetType(name, false);
            if (type != null)
            {
                return type;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(name, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
