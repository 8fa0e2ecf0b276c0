/*
 * Adapts cohtml text input. One handler remembers the focused field's proxy and can overwrite its
 * whole text, and the other overrides case mapping with invariant culture. Subclasses hook focus
 * and blur through the virtual callbacks.
 */
using cohtml.Net;
using System.Text;

namespace Colossal.UI
{
    public class TextInputHandler : ITextInputHandler
    {
        protected IInputProxy proxy { get; private set; }

        protected virtual void OnFocusCallback(string str) { }

        protected virtual void OnBlurCallback() { }

        public override void OnFocus(IInputProxy proxy)
        {
            base.OnFocus(proxy);
            this.proxy = proxy;
            // Subclasses receive the field's text as it stands at the moment focus arrives.
            OnFocusCallback(proxy.GetText(0u));
        }

        public override void OnBlur(IInputProxy proxy)
        {
            base.OnBlur(proxy);
            this.proxy = proxy;
            OnBlurCallback();
        }

        /// <summary>
        /// Needs a prior OnFocus or OnBlur, since proxy stays null until one of them runs.
        /// </summary>
        public void RefreshText(string text)
        {
            if (text is null)
                text = string.Empty;
            string currentText = proxy.GetText(0u);
            uint end = (uint)((currentText != null) ? currentText.Length : 0);
            // Selecting from 0 to the current length makes SetText replace the entire existing
            // text rather than insert into it.
            Range selection = new Range
            {
                Start = 0u,
                End = end
            };
            // The length passed is in UTF-8 bytes, not characters: "héllo" is 5 characters but 6
            // bytes.
            int byteCount = Encoding.UTF8.GetByteCount(text);
            proxy.SetText(text, (uint)byteCount, selection);
        }
    }

    public class TextTransformationManager : ITextTransformationManager
    {
        public override bool CaseMapCharacters(CaseOperation operation, string utf8Text, uint bytesCount, TransformationResult transformed)
        {
            if (operation == CaseOperation.UpperCase)
            {
                string text = utf8Text.ToUpperInvariant();
                // The byte count is recomputed from the mapped string; the incoming bytesCount is
                // not used on these paths.
                transformed.Set(text, (uint)Encoding.UTF8.GetByteCount(text));
                return true;
            }

            if (operation == CaseOperation.LowerCase)
            {
                string text = utf8Text.ToLowerInvariant();
                transformed.Set(text, (uint)Encoding.UTF8.GetByteCount(text));
                return true;
            }

            // Operations other than upper and lower case go to the base implementation.
            return base.CaseMapCharacters(operation, utf8Text, bytesCount, transformed);
        }
    }
}
