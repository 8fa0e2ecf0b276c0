using System;

namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// The file extensions an importer reads, with their leading dot, for example ".fbx".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ExtensionAttribute : Attribute
    {
        public string[] extensions { get; }

        public ExtensionAttribute(params string[] extensions)
        {
            this.extensions = extensions;
        }
    }
}
