// Stand-in for the maker's core library (Colossal.IndentedStringBuilder): a StringBuilder that indents each new line.
using System;
using System.Text;

namespace Colossal
{
    public class IndentedStringBuilder
    {
        private const string kIndent = "    ";

        private readonly StringBuilder m_Builder = new StringBuilder();
        private bool m_AtLineStart = true;

        public IndentedStringBuilder()
        {
            indent = new Indentation();
        }

        public Indentation indent { get; }

        public IndentedStringBuilder Append(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return this;
            }
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    m_Builder.Append('\n');
                    m_AtLineStart = true;
                }
                if (lines[i].Length > 0)
                {
                    WriteIndentIfNeeded();
                    m_Builder.Append(lines[i]);
                }
            }
            return this;
        }

        public IndentedStringBuilder AppendLine(string text)
        {
            Append(text);
            return AppendLine();
        }

        public IndentedStringBuilder AppendLine()
        {
            m_Builder.Append('\n');
            m_AtLineStart = true;
            return this;
        }

        private void WriteIndentIfNeeded()
        {
            if (m_AtLineStart)
            {
                for (int i = 0; i < indent.level; i++)
                {
                    m_Builder.Append(kIndent);
                }
                m_AtLineStart = false;
            }
        }

        public override string ToString()
        {
            return m_Builder.ToString();
        }

        public class Indentation
        {
            public int level { get; private set; }

            /// <summary>Indents one level more until the returned scope is disposed.</summary>
            public IDisposable scoped
            {
                get
                {
                    level++;
                    return new Scope(this);
                }
            }

            private sealed class Scope : IDisposable
            {
                private Indentation m_Owner;

                public Scope(Indentation owner)
                {
                    m_Owner = owner;
                }

                public void Dispose()
                {
                    if (m_Owner != null)
                    {
                        m_Owner.level--;
                        m_Owner = null;
                    }
                }
            }
        }
    }
}
