// Stand-in for the maker's JSON library (Colossal.Json.Variant): a node of a parsed JSON tree; JSON null is a null Variant.
namespace Colossal.Json
{
    public abstract class Variant
    {
        /// <summary>This node written back as JSON.</summary>
        public string ToJSON(EncodeOptions options = EncodeOptions.None)
        {
            return JsonEncoder.Encode(this, options);
        }
    }
}
