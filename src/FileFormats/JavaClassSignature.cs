/*
 * Recognizes Java class files and measures their exact length by parsing the class structure.
 * Identify checks the magic, a major version from 45 to 80, and the constant pool tags that fit in
 * the scanned buffer. ReadClassName reads the whole class from the hit position and counts the
 * bytes it consumes in a ParseState. It returns that count as the length, or 0 on truncated or
 * oversized data, and also yields the class name. Recover stores the length and the last name
 * segment as Caption, and calls SetBusy with true when the length is 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    /// <summary>
    /// Signature for Java class file
    /// </summary>
    public class JavaClassSignature : FormatHandler
    {
        public JavaClassSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.JavaClassExtension(), Messages.FormatClassFile()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            if (bytes[0] != 0xca || bytes[1] != 0xfe || bytes[2] != 0xba || bytes[3] != 0xbe) return null; // magic no.
            // Bytes 4 and 5 hold the minor version. The major version is a big-endian value at 6,
            // and the constant pool count follows at 8.
            ushort major = EndianConverter.Swap(BitConverter.ToUInt16(bytes, 6));
            if (major < 45 || major > 80) return null; // version
            ushort size = EndianConverter.Swap(BitConverter.ToUInt16(bytes, 8));
            if (size < 3) return null; // constant pool entries

            // Pool indexes start at 1, and the count is one above the number of slots. The walk
            // stops once a tag and its two-byte field no longer fit in the buffer, so a class
            // larger than the buffer is judged only on the entries that do fit.
            for (int offset = 10, i = 1; i < size && offset + 3 <= bytes.Length; i++)
            {
                // primitive constant pool parser
                int n = tagSize(bytes[offset]);
                if (n < 0) return null; // unknown pool tag
                // A Utf8 entry adds its big-endian byte length to its 2-byte length field. For
                // example, length 5 moves offset on by 1 + 2 + 5 = 8.
                if (bytes[offset] == 1)
                    n += EndianConverter.Swap(BitConverter.ToUInt16(bytes, offset + 1));
                else if (bytes[offset] == 5 || bytes[offset] == 6)
                    ++i; // long and double count double for offsets
                offset += 1 + n;
            }
            return Descriptors()[0];
        }

        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;
            status = LoadStatus.Image;
            string extension = Messages.Space();
            ReadClassName(stream, propertyList, ref extension);
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            using (SourceStream stream = new SourceStream(diskStream, savedFile.TotalBytes))
            {
                savedFile.Size = ReadClassName(stream, new PropertyWriter(), ref savedFile.Caption);
                savedFile.SetBusy(savedFile.Size == 0);
            }
        }

        /// <summary>
        /// Returns the byte size of an entry's body after its tag, counting only the length field
        /// for Utf8, or -1 for tags that are rejected.
        /// </summary>
        private static int tagSize(int tag)
        {
            switch (tag)
            {
                case 1: // CONSTANT_Utf8_info
                case 7: // CONSTANT_Class_info
                case 8: // CONSTANT_String_info
                case 16: // CONSTANT_MethodType_info
                case 19: // CONSTANT_Module_info
                case 20: // CONSTANT_Package_info
                    return 2;
                case 15: // CONSTANT_MethodHandle_info
                    return 3;
                case 3: // CONSTANT_Integer_info
                case 4: // CONSTANT_Float_info
                case 9: // CONSTANT_Fieldref_info
                case 10: // CONSTANT_Methodref_info
                case 11: // CONSTANT_InterfaceMethodref_info
                case 12: // CONSTANT_NameAndType_info
                case 17: // CONSTANT_Dynamic_info
                case 18: // CONSTANT_InvokeDynamic_info
                    return 4;
                case 5: // CONSTANT_Long_info
                case 6: // CONSTANT_Double_info
                    return 8;
            }
            return -1; // unused (2) or forbidden (13, 14, 21) tags
        }

        /// <summary>
        /// Position counts bytes consumed from the start of the class, separately from the stream's
        /// own position, so its final value is the class length. It is passed by ref so that each
        /// helper updates it.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ParseState
        {
            public Stream Stream;
            public long Position;
        }

        public long ReadClassName(Stream stream, PropertyWriter propertyList, ref string extension)
        {
            ParseState jarStream;
            jarStream.Stream = stream;
            jarStream.Position = 0;
            try
            {
                zipRead(8, ref jarStream); // header (magic, version)
                var classes = new Dictionary<int, int>();
                var names = new Dictionary<int, string>();
                var nameBytes = new byte[65536];
                // Entries run from index 1 to count - 1, matching how the pool is indexed.
                var count = zip16(ref jarStream);
                for (int i = 1; i < count; i++)
                {
                    zipRead(1, ref jarStream);
                    int tag = GetBuffer()[0];
                    int size = tagSize(tag);
                    if (size < 0) return 0; // unknown pool tag
                    if (tag == 1)
                    { // utf8
                        var len = zip16(ref jarStream);
                        // A Utf8 length is at most 65535, so nameBytes always has room for it.
                        jarStream.Stream.ReadExactly(nameBytes, 0, len);
                        jarStream.Position += len;
                        names[i] = System.Text.Encoding.UTF8.GetString(nameBytes, 0, len);
                        continue;
                    }
                    else if (tag == 7)
                    { // class
                        // Maps each Class entry's index to the index of its name entry; names maps
                        // Utf8 indexes to their text.
                        classes[i] = zip16(ref jarStream);
                        continue;
                    }
                    // Other entries are skipped. zip32 throws EndOfStreamException when a skip
                    // would pass the stream's end, which makes the parse return 0.
                    zip32(size, ref jarStream);
                    // Long and double entries occupy two pool slots.
                    if (tag == 5 || tag == 6) ++i; // count double again
                }
                zipRead(6, ref jarStream); // flags, this, super
                // this_class is the second 16-bit field of the six bytes just read.
                var index = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 2));
                int classIndex;
                string name;
                // The name is used only when this_class points at a Class entry whose name index
                // is a Utf8 entry. For example, "com/example/Foo" becomes "com.example.Foo", and
                // the caption becomes "Foo".
                if (classes.TryGetValue(index, out classIndex) && names.TryGetValue(classIndex, out name))
                {
                    name = name.Replace('/', '.');
                    propertyList?.Add(Messages.SigClassName(), name);
                    extension = name.Split('.')[name.Split('.').Length - 1]; // last part of class name as name
                }
                // Reads the interface count, then skips two bytes per interface.
                zip32((zip16(ref jarStream) * 2), ref jarStream); // interfaces
                // Pass 0 skips fields and pass 1 skips methods. Each member has 6 bytes of flags,
                // name and type, followed by its attributes.
                for (int i = 0; i < 2; i++)
                {
                    var n = zip16(ref jarStream);
                    for (int j = 0; j < n; j++)
                    { // fields and methods
                        zipRead(6, ref jarStream); // flags, name, type
                        zipSkipAttrs(ref jarStream);
                    }
                }
                // class attributes
                zipSkipAttrs(ref jarStream);
                // The bytes consumed up to the end of the class attributes are the file length.
                return jarStream.Position;
            }
            catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
            {
                // Only end-of-stream and invalid-data errors are turned into 0; other exceptions
                // reach the caller.
                return 0;
            }
        }

        private static void zipRead(int bytes, ref ParseState jarStream)
        {
            jarStream.Stream.ReadExactly(GetBuffer(), 0, bytes);
            jarStream.Position += bytes;
        }

        private static ushort zip16(ref ParseState jarStream)
        {
            zipRead(2, ref jarStream);
            return EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0));
        }

        private static void zip32(long bytes, ref ParseState jarStream)
        { // skip bytes in stream
            if (jarStream.Position + bytes > jarStream.Stream.Length)
                throw new EndOfStreamException();
            jarStream.Stream.Seek(bytes, SeekOrigin.Current);
            jarStream.Position += bytes;
        }

        private static void zipSkipAttrs(ref ParseState jarStream)
        { // skip attributes
            var attrCount = zip16(ref jarStream);
            for (int j = 0; j < attrCount; j++)
            {
                zipRead(6, ref jarStream);
                // Each attribute is a 2-byte name index and a big-endian 4-byte length, followed
                // by that many bytes. A length over 10,000,000 aborts the parse.
                var n = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 2));
                if (n > 10000000) // sanity check
                    throw new InvalidDataException();
                zip32(n, ref jarStream);
            }
        }
    }
}
