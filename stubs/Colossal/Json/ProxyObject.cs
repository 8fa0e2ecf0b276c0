// Stand-in for the maker's JSON library (Colossal.Json.ProxyObject): a JSON object, its keys kept in file order.
using System.Collections;
using System.Collections.Generic;

namespace Colossal.Json
{
    public sealed class ProxyObject : Variant, IEnumerable<KeyValuePair<string, Variant>>
    {
        /// <summary>The key that names the concrete type of a value written for a polymorphic member.</summary>
        public const string TypeHintKey = "@type";

        private readonly List<string> m_Keys = new List<string>();
        private readonly Dictionary<string, Variant> m_Values = new Dictionary<string, Variant>();

        /// <summary>The type name stored under TypeHintKey, or null.</summary>
        public string TypeHint => m_Values.TryGetValue(TypeHintKey, out Variant hint) && hint is ProxyString text ? text.value : null;

        public Variant this[string key]
        {
            get => m_Values.TryGetValue(key, out Variant value) ? value : null;
            set
            {
                if (!m_Values.ContainsKey(key))
                {
                    m_Keys.Add(key);
                }
                m_Values[key] = value;
            }
        }

        public bool TryGetValue(string key, out Variant value) => m_Values.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, Variant>> GetEnumerator()
        {
            foreach (string key in m_Keys)
            {
                yield return new KeyValuePair<string, Variant>(key, m_Values[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => ToJSON();
    }
}
