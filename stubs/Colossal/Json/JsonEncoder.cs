// Stand-in for the maker's JSON library: writes .NET values (and Variant trees) as JSON text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Colossal.Json
{
    internal sealed class JsonEncoder
    {
        private const string kIndent = "    ";

        private readonly StringBuilder m_Builder = new StringBuilder();
        private readonly EncodeOptions m_Options;
        private readonly HashSet<object> m_Path = new HashSet<object>(ReferenceComparer.instance);
        private int m_Depth;

        private JsonEncoder(EncodeOptions options)
        {
            m_Options = options;
        }

        private bool prettyPrint => (m_Options & EncodeOptions.PrettyPrint) != 0;
        private bool typeHints => (m_Options & EncodeOptions.NoTypeHints) == 0;

        public static string Encode(object value, EncodeOptions options)
        {
            JsonEncoder encoder = new JsonEncoder(options);
            encoder.WriteValue(value, value?.GetType(), false);
            return encoder.m_Builder.ToString();
        }

        private void WriteValue(object value, Type declaredType, bool forceTypeHint)
        {
            switch (value)
            {
                case null:
                    m_Builder.Append("null");
                    return;
                case Variant variant:
                    WriteVariant(variant);
                    return;
                case string text:
                    WriteString(text);
                    return;
                case char character:
                    WriteString(character.ToString());
                    return;
                case bool flag:
                    m_Builder.Append(flag ? "true" : "false");
                    return;
                case Enum enumValue:
                    WriteString(enumValue.ToString());
                    return;
                case float single:
                    WriteFloatingPoint(single, single.ToString("R", CultureInfo.InvariantCulture));
                    return;
                case double number:
                    WriteFloatingPoint(number, number.ToString("R", CultureInfo.InvariantCulture));
                    return;
                case IConvertible convertible when value.GetType().IsPrimitive || value is decimal:
                    m_Builder.Append(convertible.ToString(CultureInfo.InvariantCulture));
                    return;
                case Hash128 hash:
                    WriteString(hash.ToString());
                    return;
            }

            if (!m_Path.Add(value))
            {
                // A reference back to an object being written: cut the cycle.
                m_Builder.Append("null");
                return;
            }
            try
            {
                if (value is IDictionary dictionary)
                {
                    WriteDictionary(dictionary, forceTypeHint);
                }
                else if (value is IEnumerable enumerable)
                {
                    WriteArray(enumerable, forceTypeHint);
                }
                else
                {
                    WriteObject(value, declaredType, forceTypeHint);
                }
            }
            finally
            {
                m_Path.Remove(value);
            }
        }

        private void WriteFloatingPoint(double value, string text)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                WriteString(text);
            }
            else
            {
                m_Builder.Append(text);
            }
        }

        private void WriteObject(object value, Type declaredType, bool forceTypeHint)
        {
            Type type = value.GetType();
            IEnumerable<JsonMember> members = JsonMember.Get(type);
            if ((m_Options & EncodeOptions.EnforceHierarchyOrder) != 0)
            {
                members = members.OrderBy(m => m.depth);
            }
            BeginBlock('{');
            bool first = true;
            if (typeHints && (forceTypeHint || (declaredType != null && declaredType != type)))
            {
                WriteKey(ProxyObject.TypeHintKey, ref first);
                WriteString(TypeNames.NameOf(type));
            }
            foreach (JsonMember member in members)
            {
                WriteKey(member.name, ref first);
                WriteValue(member.GetValue(value), member.type, member.typeHint);
            }
            EndBlock('}', first);
        }

        private void WriteDictionary(IDictionary dictionary, bool forceTypeHint)
        {
            Type valueType = ValueTypeOf(dictionary.GetType());
            BeginBlock('{');
            bool first = true;
            foreach (DictionaryEntry entry in dictionary)
            {
                WriteKey(KeyText(entry.Key), ref first);
                WriteValue(entry.Value, valueType, forceTypeHint);
            }
            EndBlock('}', first);
        }

        private void WriteArray(IEnumerable items, bool forceTypeHint)
        {
            Type itemType = ItemTypeOf(items.GetType());
            BeginBlock('[');
            bool first = true;
            foreach (object item in items)
            {
                NextItem(ref first);
                WriteValue(item, itemType, forceTypeHint);
            }
            EndBlock(']', first);
        }

        private void WriteVariant(Variant variant)
        {
            switch (variant)
            {
                case ProxyObject obj:
                    BeginBlock('{');
                    bool first = true;
                    foreach (KeyValuePair<string, Variant> entry in obj)
                    {
                        WriteKey(entry.Key, ref first);
                        WriteValue(entry.Value, null, false);
                    }
                    EndBlock('}', first);
                    break;
                case ProxyArray array:
                    BeginBlock('[');
                    bool firstItem = true;
                    foreach (Variant item in array)
                    {
                        NextItem(ref firstItem);
                        WriteValue(item, null, false);
                    }
                    EndBlock(']', firstItem);
                    break;
                case ProxyString text:
                    WriteString(text.value);
                    break;
                default:
                    m_Builder.Append(variant.ToString());
                    break;
            }
        }

        private void BeginBlock(char open)
        {
            m_Builder.Append(open);
            m_Depth++;
        }

        private void EndBlock(char close, bool empty)
        {
            m_Depth--;
            if (!empty)
            {
                NewLine();
            }
            m_Builder.Append(close);
        }

        private void NextItem(ref bool first)
        {
            if (!first)
            {
                m_Builder.Append(',');
            }
            first = false;
            NewLine();
        }

        private void WriteKey(string key, ref bool first)
        {
            NextItem(ref first);
            WriteString(key);
            m_Builder.Append(prettyPrint ? ": " : ":");
        }

        private void NewLine()
        {
            if (!prettyPrint)
            {
                return;
            }
            m_Builder.Append('\n');
            for (int i = 0; i < m_Depth; i++)
            {
                m_Builder.Append(kIndent);
            }
        }

        private void WriteString(string text)
        {
            m_Builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': m_Builder.Append("\\\""); break;
                    case '\\': m_Builder.Append("\\\\"); break;
                    case '\n': m_Builder.Append("\\n"); break;
                    case '\r': m_Builder.Append("\\r"); break;
                    case '\t': m_Builder.Append("\\t"); break;
                    case '\b': m_Builder.Append("\\b"); break;
                    case '\f': m_Builder.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            m_Builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            m_Builder.Append(c);
                        }
                        break;
                }
            }
            m_Builder.Append('"');
        }

        private static string KeyText(object key)
        {
            return key is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : key.ToString();
        }

        private static Type ValueTypeOf(Type dictionaryType)
        {
            foreach (Type candidate in dictionaryType.GetInterfaces())
            {
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                {
                    return candidate.GetGenericArguments()[1];
                }
            }
            return typeof(object);
        }

        private static Type ItemTypeOf(Type collectionType)
        {
            if (collectionType.IsArray)
            {
                return collectionType.GetElementType();
            }
            foreach (Type candidate in collectionType.GetInterfaces())
            {
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return candidate.GetGenericArguments()[0];
                }
            }
            return typeof(object);
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
