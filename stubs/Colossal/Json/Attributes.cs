// Stand-in for the maker's JSON library (Colossal.Json attributes): marks on members that steer encoding and decoding.
using System;

namespace Colossal.Json
{
    /// <summary>The member is neither written nor read.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExcludeAttribute : Attribute
    {
    }

    /// <summary>The member's values are always written with their type name, and read back as that type.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class TypeHintAttribute : Attribute
    {
    }

    /// <summary>When read into an existing object, the dictionary keeps its keys and merges the read ones into it one by one.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class MergeByKeyAttribute : Attribute
    {
    }
}
