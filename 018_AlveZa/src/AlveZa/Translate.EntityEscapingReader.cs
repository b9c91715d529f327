namespace AlveZa
{
    using System.IO;
    using System.Text;

    public partial class Translate
    {
        private sealed partial class EntityEscapingReader
        {
            /// <summary>
            /// The text of a quoted message: doubled single quotes and the entities &amp;quot;
            /// &amp;amp; &amp;lt; &amp;gt; decoded.
            /// </summary>
            public static string ExtractMLSMatches(string text)
            {
                using (var reader = new EntityEscapingReader(new StringReader(text.Replace("''", "'"))))
                {
                    return reader.ReadToEnd();
                }
            }

            /// <summary>
            /// A text as a quoted message holds it: single quotes doubled, the other characters
            /// as s_encodings writes them.
            /// </summary>
            public static string EncodeMlsString(string text)
            {
                var builder = new StringBuilder();
                foreach (char c in text)
                {
                    string encoded;
                    builder.Append(c == '\'' ? "''" : s_encodings.TryGetValue(c, out encoded) ? encoded : c.ToString());
                }
                return builder.ToString();
            }

            /// <summary>
            /// When the queue is empty, reads the next character, or the whole entity it starts;
            /// a known entity is queued as its character (a quote only with decodeQuotes), anything
            /// else as read.
            /// </summary>
            private void EnsureCharactersAreReadyIfPresent()
            {
                if (this.queue.Count > 0)
                {
                    return;
                }
                int c = this.reader.Read();
                if (c == -1)
                {
                    return;
                }
                if (c != '&')
                {
                    this.queue.Enqueue((char) c);
                    return;
                }
                var entity = new StringBuilder("&");
                while (entity.Length < 6 && this.reader.Peek() != -1 && entity[entity.Length - 1] != ';')
                {
                    entity.Append((char) this.reader.Read());
                }
                switch (entity.ToString())
                {
                    case "&quot;" when this.decodeQuotes:
                        this.queue.Enqueue('"');
                        break;
                    case "&amp;":
                        this.queue.Enqueue('&');
                        break;
                    case "&lt;":
                        this.queue.Enqueue('<');
                        break;
                    case "&gt;":
                        this.queue.Enqueue('>');
                        break;
                    default:
                        foreach (char e in entity.ToString())
                        {
                            this.queue.Enqueue(e);
                        }
                        break;
                }
            }
        }
    }
}
