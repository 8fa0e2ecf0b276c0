/*
 * Adapts a .NET Stream to cohtml's synchronous reader interface and tracks every live reader in a
 * static list. Readers can be built from a stream, a file path or a byte array. Close closes and
 * unregisters one reader. DisposeReaders disposes every reader still registered and empties the
 * list, which also covers readers never closed.
 */
using cohtml.Net;
using Colossal.IO.AssetDatabase;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;

namespace Colossal.UI
{
    public class StreamReader : UnitySyncStreamReader
    {
        private Stream m_Stream;

        public StreamReader(Stream stream)
        {
            s_StreamReaders.Add(this);

            m_Stream = stream;
        }

        public StreamReader(string path)
        {
            // Opens read-only and throws if the file does not exist, so a missing file registers
            // no reader.
            m_Stream = File.Open(path, FileMode.Open, FileAccess.Read);

            s_StreamReaders.Add(this);
        }

        public StreamReader(byte[] data)
        {
            s_StreamReaders.Add(this);

            m_Stream = new MemoryStream(data);
        }

        public override void Close()
        {
            m_Stream.Close();

            s_StreamReaders.Remove(this);

            ((IStreamReader)this).Dispose();
        }

        public override uint GetSize()
        {
            return (uint)m_Stream.Length;
        }

        /// <summary>
        /// A zero count only seeks to offset and returns 0; a non-zero count reads from the
        /// stream's current position, and offset is not applied.
        /// </summary>
        public override uint Read(uint offset, IntPtr buffer, uint count)
        {
            if (count == 0)
            {
                m_Stream.Seek(offset, SeekOrigin.Begin);
                return 0;
            }

            // Reads at most count bytes into a managed array, then copies only the bytes actually
            // read into the native buffer.
            byte[] readBuffer = new byte[count];

            int readCount = m_Stream.Read(readBuffer, 0, (int)count);

            Marshal.Copy(readBuffer, 0, buffer, readCount);

            // When nothing is read, the stream length is returned instead of zero.
            if (readCount == 0)
            {
                return (uint)m_Stream.Length;
            }
            else
            {
                return (uint)readCount;
            }
        }

        public static void DisposeReaders()
        {
            if (s_StreamReaders is not null)
            {
                foreach (StreamReader reader in s_StreamReaders)
                {
                    reader.m_Stream.Dispose();
                    ((IStreamReader)reader).Dispose();
                }

                // Clearing after the loop keeps the list unmodified while it is being iterated.
                s_StreamReaders.Clear();
            }
        }

        /// <summary>
        /// Holds each reader from construction until Close or DisposeReaders removes it.
        /// </summary>
        private static List<StreamReader> s_StreamReaders = new List<StreamReader>();
    }
}
