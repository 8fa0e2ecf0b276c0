// Stand-in for the maker's JSON library (Colossal.Json.Variant): a node of a parsed JSON tree; JSON null is a null Variant.
using System;

namespace Colossal.Json
{
    public abstract class Variant
    {
        public virtual Variant this[string key]
        {
            get => throw new InvalidOperationException($"{GetType().Name} has no keys");
            set => throw new InvalidOperationException($"{GetType().Name} has no keys");
        }

        public virtual Variant this[int index]
        {
            get => throw new InvalidOperationException($"{GetType().Name} has no elements");
            set => throw new InvalidOperationException($"{GetType().Name} has no elements");
        }

        /// <summary>This node written back as JSON.</summary>
        public string ToJSON(EncodeOptions options = EncodeOptions.None)
        {
            return JsonEncoder.Encode(this, options);
        }
    }
}
