/*
 * Recognizes and recovers streams of 192-byte packets, each a 4-byte big-endian timestamp followed
 * by a packet whose first byte is 0x47. DetectFormat finds where the first whole packet begins in
 * the sector and rejects buffers whose timestamps fall or jump too far. It also rejects sectors
 * that continue a stream from the previous sector, then rereads 8 KB from the disk and repeats the
 * checks, this time requiring sync bytes as well. Save finds the same alignment and copies packets
 * until one breaks the pattern. DetectFormat, GetMtsInfo and Save all read into tempBytes, so each
 * call overwrites what the previous one left there.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Mts : FormatBase
    {
        public Mts()
        {
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "M2TS", Localizer.GetLocalizedUIString("filedesc_mts")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension retval = null;

            //start of MTS file should start with 47 (0x47)
            //Friio Format: bytes[4] == 0x47
            int startOfSector = -1;

            // The sync byte sits 4 bytes into each 192-byte packet, so offsets 4, 196 and 388 test
            // packets starting at 0, 192 and 384. Because 512 is not a multiple of 192, in
            // 512-byte sectors a packet crossing the boundary shifts the next sector's first
            // packet to 64 (384 + 192 = 576, 576 - 512 = 64), then to 128, then back to 0. At
            // offset 128 only two packets are tested, since a third would start at 512.
            if (bytes[4] == 0x47 && bytes[196] == 0x47 && bytes[388] == 0x47)
            {
                startOfSector = 0;
            }
            else if (bytes[64 + 4] == 0x47 && bytes[256 + 4] == 0x47 && bytes[448 + 4] == 0x47)
            {
                startOfSector = 64;
            }
            else if (bytes[128 + 4] == 0x47 && bytes[320 + 4] == 0x47)
            {
                startOfSector = 128;
            }
                


            if (startOfSector != -1)
            {
                
                //MTS files have a "timestamp" attached to each 192 byte packet.
                //this is a 4-byte number that started from 0x00 and keeps increaseing forever.
                //it is represented in big endian, which makes reading as an int a pain.
                //so we do: conv_endian

                bool reallyIsMts = true;

                //first, let's check that the first few timestamps increment by a tiny bit each time, 
                //so we filter out false positives
                uint timestamp = Functions.conv_endian(BitConverter.ToUInt32(bytes, startOfSector));
                // Each packet's timestamp is compared with the one before it; the first packet is
                // compared with itself.
                for (int i = startOfSector; i < bytes.Length; i += 192)
                {

                    uint newTimestamp = Functions.conv_endian(BitConverter.ToUInt32(bytes, i));
                    if (newTimestamp < timestamp)
                    {
                        reallyIsMts = false;
                        break;
                    }

                    // Reached only when newTimestamp is not smaller, so the unsigned difference
                    // cannot wrap; a step above 0x100000 (1,048,576) between neighbouring packets
                    // rejects the sector.
                    if (newTimestamp - timestamp > 0x100000)
                    {
                        reallyIsMts = false;
                        break;
                    }

                    timestamp = newTimestamp;
                }

                if (!reallyIsMts)
                    return retval;

                //On top of that, the timestamp will just keep increasing, and it's very unlikely that the image
                //we're scanning starts at 0x00
                //so, here, we check whether the previous sector's timestamps lead up to this sector's first one,
                //in which case this sector continues a stream rather than starting one
                if (disk != null && disk.prevSectorBytes[disk.bytesPerSector + startOfSector - 192 + 4] == 0x47 &&
                    disk.prevSectorBytes[disk.bytesPerSector + startOfSector - 192 + 4 - 192] == 0x47)
                {
                    // Offset bytesPerSector + startOfSector - 192 is where the packet just before
                    // this sector's first one begins in the previous sector; with 512-byte sectors
                    // and startOfSector 0 that is 320, with the packet before it at 128.
                    uint thisSectorFirstTimestamp = Functions.conv_endian(BitConverter.ToUInt32(bytes, startOfSector));
                    uint prevSectorLastTimestamp = Functions.conv_endian(BitConverter.ToUInt32(disk.prevSectorBytes, disk.bytesPerSector + startOfSector - 192));
                    uint prevSectorSecondLastTimestamp = Functions.conv_endian(BitConverter.ToUInt32(disk.prevSectorBytes, disk.bytesPerSector + startOfSector - 192 - 192));
                    // Timestamps that keep rising from the previous sector into this one mark the
                    // sector as the middle of a stream, so it is not reported; only the order is
                    // compared here, not the size of the step.
                    if (thisSectorFirstTimestamp >= prevSectorLastTimestamp && prevSectorLastTimestamp >= prevSectorSecondLastTimestamp)
                        reallyIsMts = false;

                }

                if (!reallyIsMts)
                    return retval;

                //next well check the next 8 KB to ensure that it is all MTS
                //this filters out a LOT of false positives
                int bytesToSearch = 8192;

                // Without a disk the following sectors cannot be read, so nothing is reported.
                if (disk == null)
                    return retval;

                // Rereads from this sector's start and takes 8192 bytes (16 sectors of 512), so
                // the check spans sector boundaries using the startOfSector found in the first
                // sector.
                disk.SeekSector(sector);

                disk.ReadBytes(tempBytes, 0, bytesToSearch);

                timestamp = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, startOfSector));
                for (int i = startOfSector; i < bytesToSearch; i += 192)
                {
                    // Unlike the first pass, this pass also requires the sync byte in every
                    // packet.
                    if (tempBytes[i + 4] != 0x47)
                    {
                        reallyIsMts = false;
                        break;
                    }

                    uint newTimestamp = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, i));
                    if (newTimestamp < timestamp)
                    {
                        reallyIsMts = false;
                        break;
                    }
                    if (newTimestamp - timestamp > 0x100000)
                    {
                        reallyIsMts = false;
                        break;
                    }
                    timestamp = newTimestamp;
                }

                if (!reallyIsMts)
                    return retval;

                // With startOfSector 0, offsets 215 to 218 fall inside the second packet (192 to
                // 383). Either of two four-byte markers there makes the result depend on
                // Extensions[0].include, while any other content returns the extension without
                // consulting that flag.
                if (startOfSector == 0 && tempBytes[215] == 0x48 && tempBytes[216] == 0x44 && tempBytes[217] == 0x4D && tempBytes[218] == 0x56)
                {
                    if (Extensions[0].include)
                        retval = Extensions[0];
                }
                else if (startOfSector == 0 && tempBytes[215] == 0x53 && tempBytes[216] == 0x44 && tempBytes[217] == 0x56 && tempBytes[218] == 0x53)
                {
                    if (Extensions[0].include)
                        retval = Extensions[0];
                }
                else
                {
                    retval = Extensions[0];
                }
            }

            return retval;
        }

        /// <summary>
        /// DetectFormat returns before assigning retval when disk is null, so this overload returns
        /// null for any input.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        /// <summary>
        /// Sets the preview type and reads the header through GetMtsInfo; imagePreview and
        /// textPreview are not assigned, and any exception is discarded.
        /// </summary>
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;

            try
            {
                long tempFileSize = 0;
                GetMtsInfo(sector, disk, null, ref tempFileSize, propertyList);
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long tempFileSize = 0;
                GetMtsInfo(0, null, stream, ref tempFileSize, propertyList);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Seeks to the sector on disk, or reads from the stream's current position, and loads 48
        /// bytes into tempBytes; fileSize and propertyList are not touched. With both disk and
        /// stream null, the stream access throws, which both GetPreview callers swallow.
        /// </summary>
        public void GetMtsInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
                disk.SeekSector(sector);

            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 48);
            else
            {
                // An exhausted stream returns before anything is read.
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 48);
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 512);

                int startOfSector = -1;

                // Same three alignment tests as DetectFormat, applied to the first 512 bytes of
                // the sector.
                if (tempBytes[4] == 0x47 && tempBytes[196] == 0x47 && tempBytes[388] == 0x47)
                {
                    startOfSector = 0;
                }
                else if (tempBytes[64 + 4] == 0x47 && tempBytes[256 + 4] == 0x47 && tempBytes[448 + 4] == 0x47)
                {
                    startOfSector = 64;
                }
                else if (tempBytes[128 + 4] == 0x47 && tempBytes[320 + 4] == 0x47)
                {
                    startOfSector = 128;
                }

                if (startOfSector == -1)
                    return;

                // Rewinds to the sector start and skips to the first whole packet, so each later
                // 192-byte read lines up with a packet boundary.
                disk.SeekSector(sector);
                if (startOfSector > 0)
                {
                    disk.SkipBytes(startOfSector);
                }
                
                uint timestamp;
                uint prevTimestamp = 0;
                do
                {

                    disk.ReadBytes(tempBytes, 0, 4 + 188);
                    // A missing sync byte ends the copy before that packet is written.
                    if (tempBytes[4] != 0x47)
                        break;

                    timestamp = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 0));
                    // A falling timestamp ends the stream, except when the previous value is at or
                    // above 0xFFF00000, where the counter may wrap; 0xFFFFFF00 followed by
                    // 0x00000100 continues. prevTimestamp starts at 0, so the first packet never
                    // fails this test.
                    if (prevTimestamp < 0xFFF00000 && timestamp < prevTimestamp)
                        break;

                    prevTimestamp = timestamp;

                    // The loop has no other exit; an exception from a read lands in the catch,
                    // which skips Flush.
                    outStream.Write(tempBytes, 0, 4 + 188);
                }
                while (true);

                outStream.Flush();

            }
            catch (Exception err)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), err.Message));
            }
        }
    }
}
