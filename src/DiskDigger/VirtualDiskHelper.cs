/*
 * Reads the first 1024 bytes of a virtual disk image, from a Stream or else from a native file
 * handle, and for two recognized headers sets vdOffset to the byte offset where disk data starts.
 * For any other header, or if reading throws, vdOffset keeps the value it was passed.
 */
using System;
using System.IO;

namespace DiskDigger
{
    class VirtualDiskHelper
    {
        
        public static void GetVDOffset(Stream stream, IntPtr filePtr, ref ulong vdOffset)
        {
            const uint headerSize = 512 * 2;
            byte[] headerBuf = new byte[headerSize];
            uint bytesRead = headerSize;

            try
            {
                if (stream != null)
                    stream.Read(headerBuf, 0, (int)headerSize);
                else
                    DiskReader.ReadFile(filePtr, headerBuf, headerSize, out bytesRead, IntPtr.Zero);

                if (headerBuf[0x200 + 0] == 0x63 && headerBuf[0x200 + 1] == 0x78 && headerBuf[0x200 + 2] == 0x73 && headerBuf[0x200 + 3] == 0x70 && headerBuf[0x200 + 4] == 0x61 && headerBuf[0x200 + 5] == 0x72 && headerBuf[0x200 + 6] == 0x73 && headerBuf[0x200 + 7] == 0x65) //"cxsparse" - vhd disk
                {
                    // Both fields are stored big-endian and are byte-swapped with conv_endian.
                    ulong dataOffset = Functions.conv_endian(BitConverter.ToUInt64(headerBuf, 0x200 + 0x10));
                    uint blockSize = Functions.conv_endian(BitConverter.ToUInt32(headerBuf, 0x200 + 0x20));
                    // The rounding step adds a full 512 even when the sum is already a multiple of
                    // 512. For example, dataOffset 1536 and blockSize 2,097,152 give 8,390,144,
                    // which becomes 8,390,656 after rounding and 8,391,168 after the extra sector.
                    vdOffset = dataOffset + blockSize * 4;

                    //round up to sector
                    vdOffset += 512 - vdOffset % 512;

                    //add 512 bytes because every block in the data area is preceded by an extra sector
                    vdOffset += 512;


                }
                else if (headerBuf[0] == 0x3C && headerBuf[1] == 0x3C && headerBuf[2] == 0x3C && headerBuf[3] == 0x20 && headerBuf[4] == 0x53 && headerBuf[5] == 0x75 && headerBuf[6] == 0x6E && headerBuf[64] == 0x7F && headerBuf[65] == 0x10 && headerBuf[66] == 0xDA && headerBuf[67] == 0xBE) //"<<< Sun" header followed by signature 0xBEDA107F
                {
                    // Here the offset is a 32-bit value at byte 344, read in the platform's byte
                    // order without swapping.
                    vdOffset = BitConverter.ToUInt32(headerBuf, 344);
                }
            }
            catch
            { }
        }
    }
}
