// Stand-in for the maker's JSON library: the members of a type that JSON reads and writes (public fields and public auto-properties).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Colossal.Json
{
    internal sealed class JsonMember
    {
        private static readonly ConcurrentDictionary<Type, JsonMember[]> s_Cache = new ConcurrentDictionary<Type, JsonMember[]>();

        private readonly FieldInfo m_Field;
        private readonly PropertyInfo m_Property;

        private JsonMember(FieldInfo field, PropertyInfo property, int depth)
        {
            m_Field = field;
            m_Property = property;
            MemberInfo member = (MemberInfo)field ?? property;
            name = member.Name;
            type = field != null ? field.FieldType : property.PropertyType;
            typeHint = member.IsDefined(typeof(TypeHintAttribute), true);
            mergeByKey = member.IsDefined(typeof(MergeByKeyAttribute), true);
            this.depth = depth;
        }

        public string name { get; }
        public Type type { get; }
        public bool typeHint { get; }
        public bool mergeByKey { get; }

        /// <summary>How many base classes the declaring type has: base members have smaller numbers.</summary>
        public int depth { get; }

        public object GetValue(object target) => m_Field != null ? m_Field.GetValue(target) : m_Property.GetValue(target);

        /// <summary>Sets the value; on a boxed struct this changes the box.</summary>
        public void SetValue(object target, object value)
        {
            if (m_Field != null)
            {
                m_Field.SetValue(target, value);
            }
            else
            {
                m_Property.SetValue(target, value);
            }
        }

        public static JsonMember[] Get(Type type)
        {
            return s_Cache.GetOrAdd(type, Collect);
        }

        private static JsonMember[] Collect(Type type)
        {
            List<JsonMember> members = new List<JsonMember>();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (IsSkipped(field, field.FieldType))
                {
                    continue;
                }
                members.Add(new JsonMember(field, null, Depth(field.DeclaringType)));
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (IsSkipped(property, property.PropertyType) || !IsAutoProperty(property))
                {
                    continue;
                }
                members.Add(new JsonMember(null, property, Depth(property.DeclaringType)));
            }
            return members.ToArray();
        }

        private static bool IsSkipped(MemberInfo member, Type memberType)
        {
            return member.IsDefined(typeof(ExcludeAttribute), true)
                || member.IsDefined(typeof(NonSerializedAttribute), true)
                || memberType.IsPointer
                || memberType == typeof(IntPtr)
                || memberType == typeof(UIntPtr)
                || typeof(Delegate).IsAssignableFrom(memberType);
        }

        /// <summary>
        /// Data properties only: a public get and set over a compiler-made backing field or over a field named m_ and
        /// the property's name (name over m_Name), never computed ones.
        /// </summary>
        private static bool IsAutoProperty(PropertyInfo property)
        {
            if (property.GetIndexParameters().Length > 0 || property.GetGetMethod() == null || property.GetSetMethod() == null)
            {
                return false;
            }
            return property.DeclaringType
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Any(f => f.Name == "<" + property.Name + ">k__BackingField"
                    || f.Name == "m_" + char.ToUpperInvariant(property.Name[0]) + property.Name.Substring(1));
        }

        private static int Depth(Type type)
        {
            int depth = 0;
            for (Type t = type.BaseType; t != null; t = t.BaseType)
            {
                depth++;
            }
            return depth;
        }
    }
}
