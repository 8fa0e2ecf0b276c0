// Stand-in for Coherent Gameface (cohtml.Net.ITextTransformationManager, CaseOperation, TransformationResult): the hook a system asks for case mapping of text.
using System;

namespace cohtml.Net
{
    public enum CaseOperation
    {
        UpperCase,
        LowerCase
    }

    public class TransformationResult
    {
        public string Text { get; private set; }
        public uint BytesCount { get; private set; }

        public void Set(string text, uint bytesCount)
        {
            Text = text;
            BytesCount = bytesCount;
        }
    }

    public class ITextTransformationManager : IDisposable
    {
        /// <summary>
        /// True when transformed was set; the default handles nothing.
        /// </summary>
        public virtual bool CaseMapCharacters(CaseOperation operation, string utf8Text, uint bytesCount, TransformationResult transformed)
        {
            return false;
        }

        public virtual void Dispose()
        {
        }
    }
}
