using System.Collections.Generic;

namespace Colossal.UI
{
    /// <summary>
    /// A source of fonts that a UI system registers up front. The system adds itself as a registry
    /// before it enumerates, so later font stream requests can be answered from it.
    /// </summary>
    public interface IFontSourceHandler
    {
        void AddFontRegistry(IFontRegistry registry);

        /// <summary>
        /// Yields each font as its registry path and the provider that opens its data.
        /// </summary>
        IEnumerable<(string, IFontStreamProvider)> EnumerateFonts();
    }

    public interface IFontRegistry
    {
        bool TryGetFont(string fontName, out IFontStreamProvider fontStreamProvider);
    }

    /// <summary>
    /// Opens a new reader over the font data on every call; the caller owns it and must Close it.
    /// </summary>
    public interface IFontStreamProvider
    {
        StreamReader GetStreamReader();
    }
}
