using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    /// <summary>
    /// XML documents, and SVG drawings among them: "&lt;?xml" at the start. The root element
    /// tells SVG from XML, and the file ends with the root element's closing tag.
    /// </summary>
    public class XmlSignatureScanner : FormatHandler
    {
        private readonly char[] whitespace = new char[] { ' ', '\t', '\r', '\n' };

        public XmlSignatureScanner()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, true, Messages.kZ(), new List<string> { "XML" }));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LC(), new List<string> { "SVG" }));
        }

        /// <summary>
        /// A root element named "svg" (any case) gives SVG when that descriptor is enabled;
        /// otherwise XML when that one is enabled, else null.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor result = null;
            if (bytes[0] == '<' && bytes[1] == '?' && bytes[2] == 'x' && bytes[3] == 'm' && bytes[4] == 'l')
            {
                string root = RootElement(bytes, bytes.Length);
                if (root != null && root.ToLowerInvariant() == "svg" && Descriptors()[1].IsEnabled)
                {
                    result = Descriptors()[1];
                }

                if (result == null && Descriptors()[0].IsEnabled)
                {
                    result = Descriptors()[0];
                }
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Text;
            StreamReader sr = new StreamReader(stream);
            text = sr.ReadToEnd();
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            ScanForCloseTag(item.TotalBytes, reader, ref item.Size);
        }

        /// <summary>
        /// The closing tag is "&lt;/root&gt;" for the root element found in the first 2048 bytes
        /// ("&lt;/xml&gt;" when none is found). A 2048-byte window moves 1024 bytes at a time; the
        /// length ends with the tag. After 10000 steps without it, the length is 10,240,000.
        /// </summary>
        public void ScanForCloseTag(long start, DiskReader reader, ref long length)
        {
            int bufferSize = 2048;
            int div = bufferSize / 2;
            byte[] buffer = GetBuffer();
            length = 0;

            Array.Clear(buffer, 0, bufferSize);
            reader.Seek(start);
            reader.Read(buffer, 0, bufferSize);
            string root = RootElement(buffer, bufferSize);
            byte[] closeTag = Encoding.ASCII.GetBytes("</" + (root ?? "xml") + ">");

            // Cleared so that the first pass's lower half is zeros, not the bytes just read.
            Array.Clear(buffer, 0, bufferSize);
            reader.Seek(start);
            for (int i = 0; i < 10000; ++i)
            {
                Array.Copy(buffer, div, buffer, 0, div);
                reader.Read(buffer, div, div);

                // The search starts a little before the new half, so a tag split across two
                // reads is still found.
                int from = Math.Max(0, div - closeTag.Length - 1);
                int p = buffer.AsSpan(from, bufferSize - from).IndexOf(closeTag);
                if (p >= 0)
                {
                    // p + from - div is the tag's offset in the new half, and can be negative.
                    length += p + from - div + closeTag.Length;
                    return;
                }

                length += div;
            }
        }

        /// <summary>
        /// The name of the first tag after the declaration that is not a DOCTYPE, a comment or a
        /// processing instruction, up to the first white space; null when there is none.
        /// </summary>
        private string RootElement(byte[] bytes, int count)
        {
            List<string> tags = GetLeadingTags(bytes, count);
            for (int ix = 1; ix < tags.Count; ix++)
            {
                string tag = tags[ix];
                if (tag.Length > 0 && !tag.Contains("DOCTYPE") && !tag.Contains("!--") && tag[0] != '?')
                {
                    string name = tag.Trim().Split(whitespace)[0];
                    return name.Length > 0 ? name : null;
                }
            }

            return null;
        }

        /// <summary>
        /// The text inside each outermost &lt;...&gt; pair. Nested '&lt;' are counted, and a stray
        /// '&gt;' resets the count to zero. The text from the last '&lt;' to the end is added too.
        /// </summary>
        private static List<string> GetLeadingTags(byte[] bytes, int count)
        {
            List<string> tags = new List<string>();
            int i = 0;
            int start = 0;
            int nested = 0;
            for (; i < count; i++)
            {
                byte b = bytes[i];
                if (b == '<')
                {
                    if (nested == 0)
                    {
                        start = i;
                    }

                    nested++;
                }
                else if (b == '>')
                {
                    nested--;
                    if (nested <= 0)
                    {
                        nested = 0;
                        if (i > start)
                        {
                            tags.Add(Encoding.ASCII.GetString(bytes, start + 1, i - start - 1));
                        }
                    }
                }
            }

            if (i > start + 1)
            {
                tags.Add(Encoding.ASCII.GetString(bytes, start + 1, i - start - 1));
            }

            return tags;
        }
    }
}
