// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.Identifier): an asset's id.
using System;

namespace Colossal.IO.AssetDatabase
{
    public readonly struct Identifier : IEquatable<Identifier>
    {
        public readonly Hash128 guid;

        public Identifier(Hash128 guid)
        {
            this.guid = guid;
        }

        public bool Equals(Identifier other) => guid == other.guid;

        public override bool Equals(object obj) => obj is Identifier other && Equals(other);

        public override int GetHashCode() => guid.GetHashCode();

        public override string ToString() => guid.ToString();
    }
}
