// Stand-in for the maker's JSON library (Colossal.Json.ProxyArray): a JSON array.
using System.Collections;
using System.Collections.Generic;

namespace Colossal.Json
{
    public sealed class ProxyArray : Variant, IEnumerable<Variant>
    {
        private readonly List<Variant> m_Items = new List<Variant>();

        public void Add(Variant item) => m_Items.Add(item);

        public IEnumerator<Variant> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => ToJSON();
    }
}
