// Stand-in for the maker's JSON library: turns a Variant tree into .NET values by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Colossal.Json
{
    internal static class JsonDecoder
    {
        public static object Decode(Type type, Variant data, bool typeHinted)
        {
            if (typeof(Variant).IsAssignableFrom(type))
            {
                return data;
            }
            Type underlying = Nullable.GetUnderlyingType(type);
            if (data == null)
            {
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            }
            if (underlying != null)
            {
                type = underlying;
            }
            if (data is ProxyObject hinted && hinted.TypeHint != null)
            {
                type = HintedType(type, hinted.TypeHint);
            }
            else if (typeHinted && data is ProxyObject && (type.IsInterface || type.IsAbstract))
            {
                throw new DecodeException($"A value for {type} needs \"{ProxyObject.TypeHintKey}\" naming its concrete type");
            }

            if (type == typeof(string))
            {
                return data.ToString();
            }
            if (type.IsEnum)
            {
                return DecodeEnum(type, data);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return DecodePrimitive(type, data);
            }
            if (type == typeof(object))
            {
                return DecodeNatural(data);
            }
            if (type.IsArray)
            {
                Type elementType = type.GetElementType();
                IList items = DecodeList(typeof(List<>).MakeGenericType(elementType), elementType, data, typeHinted);
                Array array = Array.CreateInstance(elementType, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (TryGetDictionaryTypes(type, out Type keyType, out Type valueType))
            {
                Type concrete = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : type;
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(concrete);
                MergeDictionary(dictionary, keyType, valueType, Expect<ProxyObject>(data, type), typeHinted, false);
                return dictionary;
            }
            if (TryGetElementType(type, out Type itemType))
            {
                Type concrete = type.IsInterface ? typeof(List<>).MakeGenericType(itemType) : type;
                return DecodeList(concrete, itemType, data, typeHinted);
            }
            if (type.IsInterface || type.IsAbstract)
            {
                throw new DecodeException($"Cannot make an instance of {type}");
            }
            object instance = CreateInstance(type);
            PopulateObject(instance, Expect<ProxyObject>(data, type));
            return instance;
        }

        /// <summary>Reads the members found in the data into the (boxed) object; see JSON.Populate.</summary>
        public static void PopulateObject(object target, ProxyObject data)
        {
            foreach (JsonMember member in JsonMember.Get(target.GetType()))
            {
                if (!data.TryGetValue(member.name, out Variant value))
                {
                    continue;
                }
                object existing = member.GetValue(target);
                object result;
                if (existing != null && value is ProxyObject obj && member.mergeByKey && existing is IDictionary dictionary
                    && TryGetDictionaryTypes(existing.GetType(), out Type keyType, out Type valueType))
                {
                    MergeDictionary(dictionary, keyType, valueType, obj, member.typeHint, true);
                    result = dictionary;
                }
                else if (existing != null && value is ProxyObject nested && CanFillInPlace(existing, nested))
                {
                    result = FillCopy(existing, nested);
                }
                else
                {
                    result = Decode(member.type, value, member.typeHint);
                }
                member.SetValue(target, result);
            }
        }

        private static bool CanFillInPlace(object existing, ProxyObject data)
        {
            Type type = existing.GetType();
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || existing is IEnumerable || type.IsArray)
            {
                return false;
            }
            string hint = data.TypeHint;
            return hint == null || TypeNames.Resolve(hint) == type;
        }

        /// <summary>Fills a class in place, or a copy of a struct, and returns the filled object.</summary>
        private static object FillCopy(object existing, ProxyObject data)
        {
            object target = existing.GetType().IsValueType ? RuntimeHelpers.GetObjectValue(existing) : existing;
            PopulateObject(target, data);
            return target;
        }

        private static void MergeDictionary(IDictionary dictionary, Type keyType, Type valueType, ProxyObject data, bool typeHinted, bool fillExisting)
        {
            foreach (KeyValuePair<string, Variant> entry in data)
            {
                object key = DecodeKey(keyType, entry.Key);
                object existing = fillExisting && dictionary.Contains(key) ? dictionary[key] : null;
                if (existing != null && entry.Value is ProxyObject obj && CanFillInPlace(existing, obj))
                {
                    dictionary[key] = FillCopy(existing, obj);
                }
                else
                {
                    dictionary[key] = Decode(valueType, entry.Value, typeHinted);
                }
            }
        }

        private static IList DecodeList(Type listType, Type itemType, Variant data, bool typeHinted)
        {
            ProxyArray array = Expect<ProxyArray>(data, listType);
            object list = Activator.CreateInstance(listType);
            if (list is IList simple)
            {
                foreach (Variant item in array)
                {
                    simple.Add(Decode(itemType, item, typeHinted));
                }
                return simple;
            }
            var add = listType.GetMethod("Add", new[] { itemType });
            List<object> copy = new List<object>();
            foreach (Variant item in array)
            {
                object value = Decode(itemType, item, typeHinted);
                add.Invoke(list, new[] { value });
                copy.Add(value);
            }
            return copy;
        }

        private static Type HintedType(Type declared, string hint)
        {
            Type hinted = TypeNames.Resolve(hint);
            if (hinted == null)
            {
                throw new DecodeException($"Unknown type \"{hint}\" in \"{ProxyObject.TypeHintKey}\"");
            }
            if (!declared.IsAssignableFrom(hinted))
            {
                throw new DecodeException($"Type \"{hint}\" cannot be read as {declared}");
            }
            return hinted;
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(type);
            }
            return FormatterServices.GetUninitializedObject(type);
        }

        private static T Expect<T>(Variant data, Type target) where T : Variant
        {
            if (data is T typed)
            {
                return typed;
            }
            throw new DecodeException($"Expected {(typeof(T) == typeof(ProxyArray) ? "an array" : "an object")} for {target}, got {data.GetType().Name} '{data}'");
        }

        private static object DecodeEnum(Type type, Variant data)
        {
            if (data is ProxyNumber number)
            {
                return Enum.ToObject(type, long.Parse(number.text, NumberStyles.Integer, CultureInfo.InvariantCulture));
            }
            try
            {
                return Enum.Parse(type, data.ToString(), true);
            }
            catch (ArgumentException e)
            {
                throw new DecodeException($"'{data}' is not a value of {type}", e);
            }
        }

        private static object DecodePrimitive(Type type, Variant data)
        {
            if (type == typeof(bool))
            {
                switch (data)
                {
                    case ProxyBoolean boolean:
                        return boolean.value;
                    case ProxyNumber number:
                        return double.Parse(number.text, CultureInfo.InvariantCulture) != 0;
                    default:
                        return bool.Parse(data.ToString());
                }
            }
            if (type == typeof(char))
            {
                string text = data.ToString();
                return text.Length > 0 ? text[0] : '\0';
            }
            if (data is ProxyBoolean flag)
            {
                return Convert.ChangeType(flag.value ? 1 : 0, type, CultureInfo.InvariantCulture);
            }
            string raw = data.ToString();
            try
            {
                if (type == typeof(float))
                {
                    return float.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (type == typeof(double))
                {
                    return double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (type == typeof(decimal))
                {
                    return decimal.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
                {
                    return Convert.ChangeType(decimal.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                throw new DecodeException($"'{raw}' is not a {type.Name}", e);
            }
        }

        /// <summary>For members of type object: strings, doubles, bools, lists and string-keyed dictionaries.</summary>
        private static object DecodeNatural(Variant data)
        {
            switch (data)
            {
                case ProxyObject obj:
                    return obj.ToDictionary(kv => kv.Key, kv => DecodeNatural(kv.Value));
                case ProxyArray array:
                    return array.Select(DecodeNatural).ToList();
                case ProxyNumber number:
                    return double.Parse(number.text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case ProxyBoolean boolean:
                    return boolean.value;
                default:
                    return data?.ToString();
            }
        }

        private static object DecodeKey(Type keyType, string key)
        {
            if (keyType == typeof(string) || keyType == typeof(object))
            {
                return key;
            }
            if (keyType.IsEnum)
            {
                return Enum.Parse(keyType, key, true);
            }
            if (keyType == typeof(Hash128))
            {
                return Hash128.Parse(key);
            }
            return DecodePrimitive(keyType, new ProxyString(key));
        }

        private static bool TryGetDictionaryTypes(Type type, out Type keyType, out Type valueType)
        {
            foreach (Type candidate in SelfAndInterfaces(type))
            {
                if (candidate.IsGenericType && (candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                    || candidate.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)))
                {
                    Type[] args = candidate.GetGenericArguments();
                    keyType = args[0];
                    valueType = args[1];
                    return type.IsInterface || typeof(IDictionary).IsAssignableFrom(type);
                }
            }
            keyType = null;
            valueType = null;
            return false;
        }

        private static bool TryGetElementType(Type type, out Type itemType)
        {
            foreach (Type candidate in SelfAndInterfaces(type))
            {
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    itemType = candidate.GetGenericArguments()[0];
                    return true;
                }
            }
            itemType = null;
            return false;
        }

        private static IEnumerable<Type> SelfAndInterfaces(Type type)
        {
            if (type.IsInterface)
            {
                yield return type;
            }
            foreach (Type candidate in type.GetInterfaces())
            {
                yield return candidate;
            }
        }
    }
}
