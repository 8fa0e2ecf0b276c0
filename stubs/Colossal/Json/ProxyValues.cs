// Stand-in for the maker's JSON library (Colossal.Json.ProxyString/ProxyNumber/ProxyBoolean): JSON leaf values.
namespace Colossal.Json
{
    public sealed class ProxyString : Variant
    {
        public ProxyString(string value)
        {
            this.value = value;
        }

        public string value { get; }

        public override string ToString() => value;
    }

    /// <summary>Keeps the number's text as written, so it converts exactly to any numeric type.</summary>
    public sealed class ProxyNumber : Variant
    {
        public ProxyNumber(string text)
        {
            this.text = text;
        }

        public string text { get; }

        public override string ToString() => text;
    }

    public sealed class ProxyBoolean : Variant
    {
        public ProxyBoolean(bool value)
        {
            this.value = value;
        }

        public bool value { get; }

        public override string ToString() => value ? "true" : "false";
    }
}
