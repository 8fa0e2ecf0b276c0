// Stand-in for the maker's JSON library (Colossal.Json.JSON): parse text into a Variant tree (System.Text.Json does the parsing) and fill objects from it.
using System;
using System.Text.Json;

namespace Colossal.Json
{
    public static class JSON
    {
        private static readonly JsonDocumentOptions kParseOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>Parses JSON text into a tree of ProxyObject, ProxyArray, ProxyString, ProxyNumber, ProxyBoolean (null for JSON null).</summary>
        public static Variant Load(string json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json, kParseOptions))
                {
                    return ToVariant(document.RootElement);
                }
            }
            catch (JsonException e)
            {
                throw new DecodeException("Invalid JSON: " + e.Message, e);
            }
        }

        private static Variant ToVariant(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    ProxyObject obj = new ProxyObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        obj[property.Name] = ToVariant(property.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    ProxyArray array = new ProxyArray();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        array.Add(ToVariant(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return new ProxyString(element.GetString());
                case JsonValueKind.Number:
                    return new ProxyNumber(element.GetRawText());
                case JsonValueKind.True:
                    return new ProxyBoolean(true);
                case JsonValueKind.False:
                    return new ProxyBoolean(false);
                default:
                    return null;
            }
        }

        /// <summary>A new T filled from the data: members by name, enums by name, "@type" for polymorphic values.</summary>
        public static T MakeInto<T>(Variant data)
        {
            object result = JsonDecoder.Decode(typeof(T), data, false);
            return result == null ? default : (T)result;
        }

        /// <summary>
        /// Fills an existing object (a boxed struct is filled in its box) from a JSON object: members present in the data are read, the others keep their
        /// values; nested objects are filled in place; [MergeByKey] dictionaries keep their keys and merge the read
        /// entries key by key (an entry already there is filled in place); other collections are replaced; [Exclude]
        /// members and keys naming no member are left alone.
        /// </summary>
        public static void Populate(Variant data, object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            if (!(data is ProxyObject obj))
            {
                throw new DecodeException($"Cannot fill {item.GetType()} from {(data == null ? "null" : data.GetType().Name)}");
            }
            JsonDecoder.PopulateObject(item, obj);
        }
    }
}
