/*
 * A plain Exception subclass that adds no members beyond the three usual constructors.
 */
using System;

namespace Colossal.AssetPipeline.Importers
{
    public class TextureImportException : Exception
    {
        public TextureImportException() { }
        public TextureImportException(string message) : base(message) { }
        /// <summary>
        /// Passes the cause on as InnerException, so its stack trace is kept.
        /// </summary>
        public TextureImportException(string message, Exception inner) : base(message, inner) { }
    }
}
