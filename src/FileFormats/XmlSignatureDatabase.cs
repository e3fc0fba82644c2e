/*
 * Loads user-defined signatures from an XML file or a byte array and applies them to scanned data.
 * Each signature element becomes a SignatureDefinition plus a matching descriptor. Identify
 * returns the first enabled definition whose header bytes match. Recover calls ReadValue, which
 * runs Identify again on the first sector at the hit to find the definition, then takes the length
 * from a stored field or from a footer search. Errors while loading are logged rather than thrown,
 * and definitions added before the error remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    /// <summary>
    /// Descriptors()[j] always pairs with lista[j]. Both are appended together, and Identify and
    /// ReadValue rely on that pairing.
    /// </summary>
    public class XmlSignatureDatabase : FormatHandler
    {
        /// <summary>
        /// One parsed signature. ValueOffset -1 means there is no length field, a PatternOffset
        /// below 0 lets the header appear anywhere in the scanned bytes, and SearchLimit bounds the
        /// footer search.
        /// </summary>
        private class SignatureDefinition
        {
            public FormatType Format;
            public byte[] Pattern;
            public int PatternOffset;
            public byte[] SearchPattern;
            public int SearchAdjust;
            public bool LittleEndian;
            public int ValueAdd;
            public string Name = Messages.Space();
            public string Description = Messages.Space();
            public int ValueOffset = -1;
            public int ValueSize = 4;
            public int SearchLimit = 10000000;
        }

        /// <summary>
        /// Definitions in load order; Identify scans them from first to last.
        /// </summary>
        private readonly List<SignatureDefinition> lista;

        public XmlSignatureDatabase(string filename)
        {
            this.lista = new List<SignatureDefinition>();

            try
            {
                // A missing file leaves the database empty and logs nothing.
                if (!System.IO.File.Exists(filename))
                    return;
                using (MemoryStream converted = new MemoryStream())
                {
                    using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        // The text is read with StreamReader's encoding detection and written
                        // again through StreamWriter, whose default is UTF-8, before the XML is
                        // parsed.
                        string stream = new StreamReader(fileStream).ReadToEnd();
                        StreamWriter sw2 = new StreamWriter(converted);
                        sw2.Write(stream);
                        sw2.Flush();
                    }
                    converted.Seek(0, SeekOrigin.Begin);
                    this.LoadDefinitions(converted, true);
                }
            }
            catch (Exception e)
            {
                // A failure stops loading, and definitions already added stay in lista and
                // Descriptors().
                EndianConverter.Log(Messages.SignaturesLoadError() + e.Message);
            }
        }

        public XmlSignatureDatabase(byte[] v)
        {
            this.lista = new List<SignatureDefinition>();

            try
            {
                using (MemoryStream converted = new MemoryStream(v))
                {
                    // Passes alert false, so the signatures loaded here are not logged one by one.
                    this.LoadDefinitions(converted, false);
                }
            }
            catch (Exception e)
            {
                EndianConverter.Log(Messages.SignaturesLoadError() + e.Message);
            }
        }

        /// <summary>
        /// Reads each signature element. The inner loop handles child elements until the first
        /// EndElement, which closes the signature because each child's own end tag is consumed
        /// inside the loop.
        /// </summary>
        private void LoadDefinitions(Stream stream, bool alert = true)
        {
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stream);
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == System.Xml.XmlNodeType.Element && xmlReader.Name == Messages.XmlSignature())
                {
                    SignatureDefinition mcl = new SignatureDefinition();
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == System.Xml.XmlNodeType.EndElement)
                            break;
                        if (xmlReader.NodeType != System.Xml.XmlNodeType.Element)
                            continue;
                        string elementName = xmlReader.Name;
                        // Attributes and their defaults are read again for each child element, so
                        // header, footer and length elements each carry their own.
                        string xencoding = xmlReader.GetAttribute(Messages.XmlEncoding()) ?? Messages.XmlHex();
                        string xoffset = xmlReader.GetAttribute(Messages.XmlOffset()) ?? Messages.Zero();
                        string xendian = xmlReader.GetAttribute(Messages.XmlEndian()) ?? Messages.DefaultEndian();
                        string xadd = xmlReader.GetAttribute(Messages.XmlAdd()) ?? Messages.Zero();
                        string xsize = xmlReader.GetAttribute(Messages.XmlSize());
                        // Without a size attribute, add is replaced by Messages.DefaultAdd() even
                        // when it was given, and Convert.ToInt32 turns the missing size into 0.
                        if (xsize == null)
                            xadd = Messages.DefaultAdd();
                        string xmaxsize = xmlReader.GetAttribute(Messages.XmlMaxSize()) ?? Messages.DefaultMaxSize();
                        string xtype = xmlReader.GetAttribute(Messages.XmlType());
                        // A type attribute on any child sets the format, and a later one overrides
                        // an earlier one.
                        if (xtype != null)
                            mcl.Format = (FormatType)Convert.ToInt32(xtype);
                        if (!xmlReader.IsEmptyElement)
                        {
                            // Moves to the child's first inner node, normally its text, and takes
                            // that node's value.
                            xmlReader.Read();
                            string value = xmlReader.Value;
                            if (elementName == Messages.XmlName())
                            {
                                mcl.Name = value;
                            }
                            else if (elementName == Messages.XmlDescription())
                            {
                                mcl.Description = value;
                            }
                            else if (elementName == Messages.XmlHeader())
                            {
                                mcl.PatternOffset = Convert.ToInt32(xoffset);
                                // Any encoding other than the ASCII and hex names falls back to
                                // ASCII.
                                if (xencoding == Messages.XmlAscii())
                                {
                                    mcl.Pattern = System.Text.Encoding.ASCII.GetBytes(value);
                                } else if (xencoding == Messages.XmlHex()) {
                                    // HexToBin throws on odd length or non-hex characters, which
                                    // ends the whole load.
                                    mcl.Pattern = this.HexToBin(value);
                                } else {
                                    mcl.Pattern = System.Text.Encoding.ASCII.GetBytes(value);
                                }
                            }
                            else if (elementName == Messages.XmlFooter())
                            {
                                // For a footer, the offset attribute becomes the adjustment added
                                // to the search result, and maxsize becomes the search limit.
                                mcl.SearchAdjust = Convert.ToInt32(xoffset);
                                if (xencoding == Messages.XmlAscii())
                                {
                                    mcl.SearchPattern = System.Text.Encoding.ASCII.GetBytes(value);
                                } else if (xencoding == Messages.XmlHex()) {
                                    mcl.SearchPattern = this.HexToBin(value);
                                } else {
                                    mcl.SearchPattern = System.Text.Encoding.ASCII.GetBytes(value);
                                }
                                mcl.SearchLimit = Convert.ToInt32(xmaxsize);
                            }
                            else if (elementName == Messages.XmlLength())
                            {
                                mcl.ValueOffset = Convert.ToInt32(xoffset);
                                mcl.ValueSize = Convert.ToInt32(xsize);
                                // The endian attribute is lowercased and compared with
                                // Messages.XmlEndianValue(); any other value means big-endian.
                                mcl.LittleEndian = xendian.ToLower() == Messages.XmlEndianValue();
                                mcl.ValueAdd = Convert.ToInt32(xadd);
                            }
                            // move on to the end of this element
                            while (xmlReader.Read() && xmlReader.NodeType != System.Xml.XmlNodeType.EndElement)
                            {
                            }
                            continue;
                        }
                        // A self-closing length element still sets up the length field.
                        if (elementName == Messages.XmlLength())
                        {
                            mcl.ValueOffset = Convert.ToInt32(xoffset);
                            mcl.ValueSize = Convert.ToInt32(xsize);
                            mcl.LittleEndian = xendian.ToLower() == Messages.XmlEndianValue();
                            mcl.ValueAdd = Convert.ToInt32(xadd);
                            continue;
                        }
                    }
                    // Definitions without a header or with an empty one are dropped. Headers or
                    // footers under 3 bytes only log a warning and are kept.
                    if (mcl.Pattern == null)
                    {
                        EndianConverter.Log(Messages.NoHeaderFound());
                        continue;
                    }
                    if (mcl.Pattern.Length == 0)
                    {
                        EndianConverter.Log(Messages.EmptySignature());
                        continue;
                    }
                    if (mcl.Pattern.Length < 3)
                    {
                        EndianConverter.Log(Messages.SignatureTooShort());
                    }
                    if (mcl.SearchPattern != null && mcl.SearchPattern.Length < 3)
                    {
                        EndianConverter.Log(Messages.FooterTooShort());
                    }
                    if (mcl.Name == null)
                        mcl.Name = Messages.Space();
                    // Unnamed definitions are numbered by position: with two already loaded, the
                    // third gets the CustomSignature text followed by 3.
                    if (mcl.Name.Length == 0)
                        mcl.Name = Messages.CustomSignature() + (this.lista.Count + 1).ToString();
                    this.lista.Add(mcl);
                    // The boolean passed is true only when a footer or a length field lets
                    // ReadValue size the file.
                    FormatDescriptor fileFormat = new FormatDescriptor(this, mcl.Format, mcl.SearchPattern != null || mcl.ValueOffset >= 0, Messages.CustomExtension(), mcl.Name);
                    fileFormat.OutputExtension(mcl.Description);
                    Descriptors().Add(fileFormat);
                    if (alert == true) EndianConverter.Log(Messages.SignatureLoaded() + mcl.Name);
                }
            }
        }

        /// <summary>
        /// Two hex digits make one byte: "4D5A" gives 0x4D, 0x5A.
        /// </summary>
        private byte[] HexToBin(string s) {
            if (s.Length % 2 != 0)
            {
                throw new ApplicationException(Messages.HexEvenChars());
            }
            byte[] byteArray = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }
            return byteArray;
        }

        /// <summary>
        /// Definitions are tried in load order and the first match wins, so a broad pattern loaded
        /// earlier hides any later one that would also match.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;
            for (int j = 0; j < this.lista.Count; j++)
            {
                if (!Descriptors()[j].IsEnabled)
                    continue;
                SignatureDefinition definition = this.lista[j];
                bool flag = true;
                // A non-negative offset compares Pattern byte by byte from that position in bytes.
                // A negative offset accepts a match wherever EndianConverter.IndexOf finds one.
                if (definition.PatternOffset >= 0)
                {
                    int i = definition.PatternOffset;
                    for (int k = 0; k < definition.Pattern.Length; k++)
                    {
                        if (bytes[i++] != definition.Pattern[k])
                        {
                            flag = false;
                            break;
                        }
                    }
                }
                else if (EndianConverter.IndexOf(bytes, definition.Pattern, 0, 0) < 0)
                {
                    flag = false;
                }

                if (flag)
                {
                    retFormat = Descriptors()[j];
                    break;
                }
            }

            return retFormat;
        }

        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;
            status = LoadStatus.Image;
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            using (new SourceStream(diskStream, savedFile.TotalBytes))
            {
                // The size comes from ReadValue, which reads diskStream directly from TotalBytes.
                this.ReadValue(diskStream, savedFile.TotalBytes, ref savedFile.Size, null);
            }
        }

        public void ReadValue(DiskReader inputStream, long startPos, ref long fileSize, PropertyWriter propertyList = null)
        {
            inputStream.Seek(startPos);
            // Reads one sector at startPos; Identify runs on these same bytes to find the
            // definition's index.
            inputStream.Read(GetBuffer(), 0, inputStream.SectorSize());

            SignatureDefinition definition = this.lista[Descriptors().IndexOf(this.Identify(GetBuffer(), inputStream, startPos))];
            if (definition.ValueOffset >= 0)
            {
                fileSize = 0L;
                // Bytes are added most significant first, so a little-endian read starts at the
                // last byte and walks back. For example, bytes 10 27 00 00 at offset 4 give 0x2710
                // = 10000, and then ValueAdd is added.
                int i = definition.LittleEndian ? definition.ValueOffset + definition.ValueSize - 1 : definition.ValueOffset;
                for (int j = 0; j < definition.ValueSize; j++)
                {
                    fileSize <<= 8;
                    fileSize += (long)GetBuffer()[i];
                    if (!definition.LittleEndian)
                        i++;
                    else
                        i--;
                }
                fileSize += (long)definition.ValueAdd;
                return;
            }
            // With neither a length field nor a footer, fileSize is left as passed in.
            if (definition.SearchPattern == null)
                return;
            fileSize = 0L;
            try
            {
                inputStream.Seek(startPos);
                // Searches forward from startPos for the footer within SearchLimit bytes, and the
                // result plus SearchAdjust becomes the length. Any exception leaves fileSize at 0.
                long num2 = EndianConverter.ByteSearch(inputStream, definition.SearchPattern, (long)definition.SearchLimit);
                fileSize = num2 + (long)definition.SearchAdjust;
            }
            catch
            {
            }
        }
    }
}
