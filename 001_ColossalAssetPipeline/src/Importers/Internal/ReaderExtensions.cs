/*
 * Reads length-prefixed arrays and self-deserializing objects from a BinaryReader; every array is
 * read as an Int32 count followed by that many elements.
 */
using System;
using System.IO;

namespace Colossal.AssetPipeline.Importers.Internal
{
    public static class ReaderExtensions
    {
        public static T[] ReadObjectArray<T>(this BinaryReader reader) where T : IDeserialize
        {
            return reader.ReadArray(() => reader.ReadObject<T>());
        }

        public static T ReadObject<T>(this BinaryReader reader) where T : IDeserialize
        {
            // T needs a public parameterless constructor for Activator; the new instance then
            // fills itself from the reader.
            var obj = Activator.CreateInstance<T>();
            obj.Deserialize(reader);
            return obj;
        }

        public static int[] ReadIntArray(this BinaryReader reader)
        {
            return reader.ReadArray(() => reader.ReadInt32());
        }

        public static string[] ReadStringArray(this BinaryReader reader)
        {
            return reader.ReadArray(() => reader.ReadString());
        }

        private static T[] ReadArray<T>(this BinaryReader reader, Func<T> read)
        {
            // A zero count gives an empty array; a negative count makes the array creation throw.
            T[] array = new T[reader.ReadInt32()];
            for (int i = 0; i < array.Length; i++) array[i] = read();
            return array;
        }
    }
}
