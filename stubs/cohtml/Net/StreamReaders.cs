// Stand-in for Coherent Gameface (cohtml.Net.IStreamReader, ISyncStreamReader, UnitySyncStreamReader, IFileManipulator, UnityFileSystemReader): the readers through which the library reads files and streams the game gives it.
using System;

namespace cohtml.Net
{
    public abstract class IStreamReader : IDisposable
    {
        public virtual void Close()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public abstract class ISyncStreamReader : IStreamReader
    {
        public abstract uint GetSize();

        /// <summary>
        /// Copies up to count bytes at offset into the native buffer; gives the count read.
        /// </summary>
        public abstract uint Read(uint offset, IntPtr buffer, uint count);
    }

    public abstract class UnitySyncStreamReader : ISyncStreamReader
    {
    }

    public abstract class IFileManipulator : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public abstract class UnityFileSystemReader : IFileManipulator
    {
        /// <summary>
        /// A reader for the file, or null when it cannot be opened.
        /// </summary>
        public abstract UnitySyncStreamReader OpenFile(string path);
    }
}
