// Stand-in for the maker's JSON library (Colossal.Json.Extensions): ToJSONString on any object.
namespace Colossal.Json
{
    public static class Extensions
    {
        public static string ToJSONString(this object obj, EncodeOptions options = EncodeOptions.None)
        {
            return JsonEncoder.Encode(obj, options);
        }
    }
}
