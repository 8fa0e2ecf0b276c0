// Stand-in for the maker's JSON library (Colossal.Json.DecodeException): text or a tree that cannot be read.
using System;

namespace Colossal.Json
{
    public class DecodeException : Exception
    {
        public DecodeException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
