// Stand-in for Coherent Gameface (cohtml.Net.ITextInputHandler, IInputProxy, Range): the hook told when a text field of a page gains or loses focus, and the field's text it may edit.
using System;

namespace cohtml.Net
{
    public struct Range
    {
        public uint Start { get; set; }
        public uint End { get; set; }
    }

    public class ITextInputHandler : IDisposable
    {
        public virtual void OnFocus(IInputProxy proxy)
        {
        }

        public virtual void OnBlur(IInputProxy proxy)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public abstract class IInputProxy
    {
        /// <summary>
        /// The field's whole text; the argument is not used by the stand-in.
        /// </summary>
        public abstract string GetText(uint length);

        /// <summary>
        /// Replaces the characters of the selection with text; byteCount is its UTF-8 length.
        /// </summary>
        public abstract void SetText(string text, uint byteCount, Range selection);
    }

    /// <summary>
    /// A page's text field as the stand-in view keeps it (made by View.FocusInput).
    /// </summary>
    public class InputProxy : IInputProxy
    {
        private string m_Text;

        internal InputProxy(string text)
        {
            m_Text = text ?? string.Empty;
        }

        public string Text => m_Text;

        public override string GetText(uint length)
        {
            return m_Text;
        }

        public override void SetText(string text, uint byteCount, Range selection)
        {
            int start = (int)Math.Min(selection.Start, (uint)m_Text.Length);
            int end = (int)Math.Min(Math.Max(selection.End, selection.Start), (uint)m_Text.Length);
            m_Text = m_Text.Substring(0, start) + (text ?? string.Empty) + m_Text.Substring(end);
        }
    }
}
