// Stand-in for the maker's JSON library (Colossal.Json.EncodeOptions): how ToJSONString writes.
using System;

namespace Colossal.Json
{
    [Flags]
    public enum EncodeOptions
    {
        None = 0,
        /// <summary>One member per line, indented.</summary>
        PrettyPrint = 1,
        /// <summary>No "@type" names, even for polymorphic values.</summary>
        NoTypeHints = 2,
        /// <summary>Members of base classes before those of derived ones.</summary>
        EnforceHierarchyOrder = 4,
        /// <summary>For people to read: indented and without type names.</summary>
        ReadableJson = PrettyPrint | NoTypeHints,
    }
}
