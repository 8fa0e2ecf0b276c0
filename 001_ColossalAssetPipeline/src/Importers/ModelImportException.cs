/*
 * An exception type that carries only a message, with no inner exception.
 */
using System;

namespace Colossal.AssetPipeline.Importers
{
    public class ModelImportException : Exception
    {
        public ModelImportException(string message) : base(message) { }
    }
}
