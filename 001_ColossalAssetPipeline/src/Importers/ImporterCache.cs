using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Colossal.Reflection;

namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// Finds the importers once, by reflection over the concrete IAssetImporter types that carry
    /// an [Extension] attribute, and keeps one instance of each. Extensions are matched without
    /// regard to case.
    /// </summary>
    public static class ImporterCache
    {
        private static readonly List<IAssetImporter> s_Importers = new List<IAssetImporter>();
        private static readonly Dictionary<string, List<IAssetImporter>> s_ImportersByExtension =
            new Dictionary<string, List<IAssetImporter>>(StringComparer.OrdinalIgnoreCase);

        static ImporterCache()
        {
            // Sorted by name, so the default importer of an extension claimed twice does not
            // depend on the order of the type scan.
            var types = ReflectionUtils.GetAllTypesDerivedFrom<IAssetImporter>(true)
                .Where(t => !t.IsAbstract && !t.IsInterface)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);

            foreach (Type type in types)
            {
                var attribute = (ExtensionAttribute)Attribute.GetCustomAttribute(type, typeof(ExtensionAttribute), false);
                if (attribute == null)
                    continue;

                var importer = (IAssetImporter)Activator.CreateInstance(type);
                s_Importers.Add(importer);

                foreach (string extension in attribute.extensions)
                {
                    if (!s_ImportersByExtension.TryGetValue(extension, out var list))
                    {
                        list = new List<IAssetImporter>();
                        s_ImportersByExtension.Add(extension, list);
                    }

                    list.Add(importer);
                }
            }
        }

        /// <summary>
        /// The importer for an extension such as ".png". A type hint for the extension (".png" to
        /// an importer type's full name) picks among the importers of that extension; without one,
        /// or when it names none of them, the first is used. Null when no importer claims it.
        /// </summary>
        public static IAssetImporter GetImporter(string extension, Dictionary<string, string> typeHints)
        {
            if (string.IsNullOrEmpty(extension) || !s_ImportersByExtension.TryGetValue(extension, out var importers))
                return null;

            if (typeHints != null)
            {
                foreach (var hint in typeHints)
                {
                    if (string.Equals(hint.Key, extension, StringComparison.OrdinalIgnoreCase))
                    {
                        var hinted = importers.FirstOrDefault(i => i.GetType().FullName == hint.Value);
                        if (hinted != null)
                            return hinted;
                    }
                }
            }

            return importers[0];
        }

        /// <summary>
        /// The importer of the path's extension, when there is one and it is a T.
        /// </summary>
        public static bool GetImporter<T>(string path, out T importer, Dictionary<string, string> typeHints) where T : IAssetImporter
        {
            if (GetImporter(Path.GetExtension(path), typeHints) is T found)
            {
                importer = found;
                return true;
            }

            importer = default;
            return false;
        }

        /// <summary>
        /// The shared instance of importer type T (or the first importer deriving from it).
        /// </summary>
        public static T GetInstance<T>() where T : IAssetImporter
        {
            return s_Importers.OfType<T>().OrderBy(i => i.GetType() == typeof(T) ? 0 : 1).FirstOrDefault();
        }

        public static bool Supports(string extension)
        {
            return !string.IsNullOrEmpty(extension) && s_ImportersByExtension.ContainsKey(extension);
        }

        /// <summary>
        /// Every extension of the importers that derive from importerBase, each once.
        /// </summary>
        public static IEnumerable<string> GetSupportedExtensions(Type importerBase)
        {
            return s_ImportersByExtension
                .Where(pair => pair.Value.Any(importerBase.IsInstanceOfType))
                .Select(pair => pair.Key);
        }
    }
}
