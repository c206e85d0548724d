using System;
using System.IO;
using System.Text;
using MimeKit;

namespace SVProcess
{
    /// <summary>
    /// Reads an MHTML document (a MIME multipart web archive, as the mhtml form packager writes it)
    /// and gives its HTML part as text. The MIME parsing is MimeKit's.
    /// </summary>
    public class MHTMLParser
    {
        private string mhtml;

        public MHTMLParser(string theMhtml)
        {
            this.mhtml = theMhtml;
        }

        /// <summary>
        /// The decoded text of the document's first text/html part; empty if it has none.
        /// </summary>
        public string getHTMLText()
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(this.mhtml)))
            {
                MimeMessage message = MimeMessage.Load(stream);
                foreach (MimeEntity entity in message.BodyParts)
                {
                    TextPart part = entity as TextPart;
                    if (part != null && part.IsHtml)
                    {
                        return part.Text;
                    }
                }
                return String.Empty;
            }
        }
    }
}
