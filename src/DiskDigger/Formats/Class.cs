/*
 * Recognizes Java class files by their magic number and finds their length by walking the
 * class-file structure, because the format stores no total size. GetClassInfo is the only parser.
 * It reads either from a DiskReader positioned at a sector or from a Stream, adds up the bytes of
 * each section in file order (header, constant pool, class header, interfaces, fields, methods,
 * class attributes), and collects the class name for the property list and a suggested file name.
 * The preview, info and save methods all call it and use the size it leaves in fileSize, and Save
 * hands that size to base.Save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class Class : FormatBase
    {
        /// <summary>
        /// Records a CONSTANT_Class entry: id is its constant-pool index and nameIndex is the pool
        /// index of the Utf8 entry that holds the class name.
        /// </summary>
        class ConstClassInfo
        {
            public int id;
            public int nameIndex;
        }

        /// <summary>
        /// Records a CONSTANT_Utf8 entry by its constant-pool index and decoded text, so the class
        /// name can be looked up once the whole pool has been read.
        /// </summary>
        class ConstUtf8Info
        {
            public int id;
            public string contents;
        }


        public Class()
        {
            // This single extension is what DetectFormat and Save refer to as Extensions[0], and
            // its include flag decides whether detection reports a match.
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "scriptfile", "CLASS", Localizer.GetLocalizedUIString("filedesc_class")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension e = null;
            // Class-file integers are big-endian, so each value read after the magic goes through
            // Functions.conv_endian.
            if (bytes[0] == 0xCA && bytes[1] == 0xFE && bytes[2] == 0xBA && bytes[3] == 0xBE)
            {
                ushort minor_version = Functions.conv_endian(BitConverter.ToUInt16(bytes, 4));
                ushort major_version = Functions.conv_endian(BitConverter.ToUInt16(bytes, 6));

                // A match requires a major version below 63 and an enabled extension; otherwise
                // null is returned.
                if (major_version < 63 && Extensions[0].include)
                {
                    e = Extensions[0];
                }

            }

            return e;
        }

        public override DiskDigger.FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }


        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            // Any parsing exception is swallowed, so a damaged file simply gets no size row in the
            // property list.
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                String suggestedFileName = "";
                GetClassInfo(sector, disk, null, ref fileSize, propertyList, ref suggestedFileName);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch
            {
                return;
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                String suggestedFileName = "";
                GetClassInfo(0, null, stream, ref fileSize, propertyList, ref suggestedFileName);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch
            {
                return;
            }
        }


        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                string suggestedFileName = "";
                // fileSize is passed by ref into the search result, so if parsing throws, the
                // result keeps the count reached before the exception.
                GetClassInfo(sector, disk, null, ref s.fileSize, null, ref suggestedFileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads from disk when disk is not null and from stream otherwise. fileSize is the running
        /// count of bytes consumed. Every early return (end of stream, unknown tag, oversized
        /// attribute) leaves the count reached so far rather than reporting an error.
        /// </summary>
        public void GetClassInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList, ref string suggestedFileName)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
            }
            fileSize = 0;
            if (disk != null)
            {
                // The 10-byte header holds the magic (4 bytes), the minor and major version (2
                // bytes each) and constant_pool_count (2 bytes, read at offset 8).
                disk.ReadBytes(tempBytes, 0, 10);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 10);
            }
            fileSize += 10;

            List<ConstClassInfo> constClassInfo = new List<ConstClassInfo>();
            List<ConstUtf8Info> constUtf8Info = new List<ConstUtf8Info>();

            // A Utf8 length is a ushort, so a 64 KiB buffer can hold any entry.
            byte[] content = new byte[64 * 1024];

            ushort constant_pool_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 8));
            // Constant-pool indexes run from 1 to count - 1, so i is the same index that other
            // entries use to refer to this one.
            for (int i = 1; i < constant_pool_count; i++)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 1);
                }
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 1);
                }
                fileSize += 1;
                int tag = tempBytes[0];
                switch (tag)
                {
                    case 1://CONSTANT_Utf8
                        if (disk != null)
                        {
                            disk.ReadBytes(tempBytes, 0, 2);
                        }
                        else
                        {
                            if (stream.Position >= stream.Length)
                                return;
                            stream.Read(tempBytes, 0, 2);
                        }
                        // Example: length bytes 00 05 mean 5 bytes of text, and together with the
                        // tag byte the entry counts 1 + 2 + 5 = 8 bytes.
                        ushort length = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
                        if (disk != null)
                        {
                            disk.ReadBytes(content, 0, length);
                        }
                        else
                        {
                            if (stream.Position >= stream.Length)
                                return;
                            stream.Read(content, 0, length);
                        }

                        ConstUtf8Info item = new ConstUtf8Info();
                        item.id = i;
                        item.contents = Encoding.UTF8.GetString(content, 0, length);
                        constUtf8Info.Add(item);

                        fileSize += length + 2;
                        break;

                    case 7://CONSTANT_Class
                        if (disk != null)
                        {
                            disk.ReadBytes(content, 0, 2);
                        }
                        else
                        {
                            if (stream.Position >= stream.Length)
                                return;
                            stream.Read(content, 0, 2);
                        }
                        ushort class_index = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));

                        ConstClassInfo item2 = new ConstClassInfo();
                        item2.id = i;
                        // The name index is taken from the two bytes just read into content.
                        item2.nameIndex = Functions.conv_endian(BitConverter.ToUInt16(content, 0));
                        constClassInfo.Add(item2);

                        fileSize += 2;
                        break;
                    // Each of these tags carries one 2-byte index, which is skipped without being
                    // read.
                    case 8://CONSTANT_String
                    case 16://CONSTANT_MethodType
                    case 19://CONSTANT_Module
                    case 20://CONSTANT_Package
                        if (disk != null)
                        {
                            disk.SkipBytes(2);
                        }
                        else
                        {
                            stream.Seek(2, SeekOrigin.Current);
                        }
                        fileSize += 2;
                        break;
                    // Each of these tags carries a 4-byte payload.
                    case 3://CONSTANT_Integer
                    case 4://CONSTANT_Float
                    case 9://CONSTANT_FieldRef
                    case 10://CONSTANT_MethodRef
                    case 11://CONSTANT_InterfaceMethodRef
                    case 12://CONSTANT_NameAndType
                    case 17://CONSTANT_Dynamic
                    case 18://CONSTANT_InvokeDynamic
                        if (disk != null)
                        {
                            disk.SkipBytes(4);
                        }
                        else
                        {
                            stream.Seek(4, SeekOrigin.Current);
                        }
                        fileSize += 4;
                        break;
                    case 5://CONSTANT_Long
                    case 6://CONSTANT_Double
                        if (disk != null)
                        {
                            disk.SkipBytes(8);
                        }
                        else
                        {
                            stream.Seek(8, SeekOrigin.Current);
                        }
                        fileSize += 8;
                        // Long and Double entries take two pool slots, so the index moves on once
                        // more. Without this, later entries would get the wrong index and the loop
                        // would expect one entry too many.
                        i++;
                        break;
                    case 15://CONSTANT_MethodHandle
                        if (disk != null)
                        {
                            disk.SkipBytes(3);
                        }
                        else
                        {
                            stream.Seek(3, SeekOrigin.Current);
                        }
                        fileSize += 3;
                        break;
                    // An unknown tag cannot be sized, so parsing stops with the count reached so
                    // far and no class name.
                    default:
                        return; //unknown tag type
                }
            }


            if (disk != null)
            {
                // These 8 bytes are access_flags, this_class, super_class and interfaces_count,
                // each a 2-byte big-endian value.
                disk.ReadBytes(tempBytes, 0, 8);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 8);
            }
            fileSize += 8;

            ushort thisClassIndex = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 2));
            ushort superClassIndex = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 4));

            // Finding the class name takes two lookups: this_class points to a Class entry, and
            // that entry's nameIndex points to a Utf8 entry.
            var thisClassItem = constClassInfo.Find(c => c.id == thisClassIndex);
            if (thisClassItem != null)
            {
                var nameItem = constUtf8Info.Find(c => c.id == thisClassItem.nameIndex);
                if (nameItem != null)
                {
                    // Example: "java/lang/String" becomes "java.lang.String", and its last
                    // segment, "String", becomes the suggested file name.
                    nameItem.contents = nameItem.contents.Replace('/', '.');   

                    Functions.AddPropertyListItem(propertyList, "Class name", nameItem.contents);
                    try
                    {
                        string[] parts = nameItem.contents.Split('.');
                        suggestedFileName = parts[parts.Length - 1];
                    }
                    catch
                    {
                    }
                }
            }

            ushort interfaces_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 6));

            if (disk != null)
            {
                // Each interface entry is a 2-byte pool index.
                disk.SkipBytes(interfaces_count * 2);
            }
            else
            {
                stream.Seek(interfaces_count * 2, SeekOrigin.Current);
            }
            fileSize += interfaces_count * 2;

            if (disk != null)
            {
                disk.ReadBytes(tempBytes, 0, 2);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 2);
            }
            fileSize += 2;

            ushort fields_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
            // Each field header is 8 bytes: access flags, name index, descriptor index and
            // attributes_count at offset 6.
            for (int i = 0; i < fields_count; i++)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 8);
                }
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 8);
                }
                fileSize += 8;

                ushort attributes_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 6));
                // Each attribute header is a 2-byte name index followed by a 4-byte length at
                // offset 2, and the attribute body is skipped.
                for (int j = 0; j < attributes_count; j++)
                {
                    if (disk != null)
                    {
                        disk.ReadBytes(tempBytes, 0, 6);
                    }
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, 6);
                    }
                    uint attribute_length = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 2));
                    // A length above 10,000,000 is treated as invalid data and ends the walk.
                    if (attribute_length > 10000000)
                        return;
                    if (disk != null)
                    {
                        disk.SkipBytes(attribute_length);
                    }
                    else
                    {
                        stream.Seek(attribute_length, SeekOrigin.Current);
                    }
                    fileSize += attribute_length + 6;
                }
            }

            if (disk != null)
            {
                disk.ReadBytes(tempBytes, 0, 2);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 2);
            }
            fileSize += 2;

            ushort methods_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
            // Methods use the same header and attribute layout as fields.
            for (int i = 0; i < methods_count; i++)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 8);
                }
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 8);
                }
                fileSize += 8;

                ushort attributes_count = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 6));
                for (int j = 0; j < attributes_count; j++)
                {
                    if (disk != null)
                    {
                        disk.ReadBytes(tempBytes, 0, 6);
                    }
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, 6);
                    }
                    uint attribute_length = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 2));
                    if (attribute_length > 10000000)
                        return;
                    if (disk != null)
                    {
                        disk.SkipBytes(attribute_length);
                    }
                    else
                    {
                        stream.Seek(attribute_length, SeekOrigin.Current);
                    }
                    fileSize += attribute_length + 6;
                }
            }

            if (disk != null)
            {
                disk.ReadBytes(tempBytes, 0, 2);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 2);
            }
            fileSize += 2;

            ushort attributesCount = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
            // The class-level attributes come last in the file, so once they are skipped, fileSize
            // covers the whole class file.
            for (int i = 0; i < attributesCount; i++)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 6);
                }
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 6);
                }
                uint attribute_length = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 2));
                if (attribute_length > 10000000)
                    return;
                if (disk != null)
                {
                    disk.SkipBytes(attribute_length);
                }
                else
                {
                    stream.Seek(attribute_length, SeekOrigin.Current);
                }
                fileSize += attribute_length + 6;
            }

        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                // GetClassInfo seeks to the same sector again. base.Save receives the measured
                // length in place of maxBytes.
                disk.SeekSector(sector);
                long fileSize = 0;
                GetClassInfo(sector, disk, null, ref fileSize, null, ref suggestedFileName);

                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                // Any failure during measuring or saving is only logged.
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }

        
    }
}
