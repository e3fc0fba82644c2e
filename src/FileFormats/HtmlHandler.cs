/*
 * Recognizes HTML by one of three six-byte openings, shows the whole stream as text in Decode, and
 * sizes a carved file in ScanForText by scanning forward for a closing marker. The scan uses the
 * array from GetBuffer() as a 2,048-byte window that slides forward 1,024 bytes per read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using FormatReaders;


namespace FileFormats
{
    public class HtmlHandler : Imaging.FormatHandler // Html
    {
        private char[] whitespace = new char[] {' ', '\t', '\r', '\n'};

        public HtmlHandler()
            : base()
        {
            Descriptors().Add(new Imaging.FormatDescriptor(this, DiskDigger.Formats.FormatType.Documents, true, Framework.Messages.kZ(),
                             new List<string> { Framework.Messages.RN() }));
        }

        public override Imaging.FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            Imaging.FormatDescriptor result = null;

            if ((bytes[0] == 0x3C) && (bytes[1] == 0x21) && (bytes[2] == 0x44) && (bytes[3] == 0x4F) &&
                (bytes[4] == 0x43) && (bytes[5] == 0x54) // <!DOCT...
                ||
                (bytes[0] == 0x3C) && (bytes[1] == 0x68) && (bytes[2] == 0x74) && (bytes[3] == 0x6D) &&
                (bytes[4] == 0x6C) && (bytes[5] == 0x3E) // <html>
                ||
                (bytes[0] == 0x3C) && (bytes[1] == 0x48) && (bytes[2] == 0x54) && (bytes[3] == 0x4D) &&
                (bytes[4] == 0x4C) && (bytes[5] == 0x3E) // <HTML>
                )
            {
                result = Descriptors()[0];
            }


            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref Imaging.LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = Imaging.LoadStatus.Text;
            StreamReader sr = new StreamReader(stream);
            text = sr.ReadToEnd();
        }

        public override void Recover(DiskReader reader, ViewModels.FileItem item)
        {
            ScanForText(item.TotalBytes, reader, ref item.Size);
        }
        
        public void ScanForText(long start, DiskReader reader, ref long length)
        {            
            int bufferSize = 2048;
            int div = bufferSize/2; //This div-thing is to have a sliding window with some overlap
            
            string endMarker = Framework.Messages.Rn();
            string altEndMarker = Framework.Messages.RO();

            length = 0;

            Array.Clear(Imaging.FormatHandler.GetBuffer(), 0, bufferSize);

            reader.Seek(start);
            
            for (int i = 0; i < 10000; ++i)
            {
                // Each pass moves the newer half into the older half and fills the newer half from
                // the disk, so a marker split across two reads is still whole in the buffer. On
                // the first pass the older half holds the zeros left by Array.Clear.
                System.Array.Copy(Imaging.FormatHandler.GetBuffer(), div, Imaging.FormatHandler.GetBuffer(), 0, div);
                reader.Read(Imaging.FormatHandler.GetBuffer(), div, div);
                                
                // The search starts just before the halfway point, reaching back only far enough
                // for a marker that straddles it; the alternate marker is tried only if the first
                // is absent.
                int p = Imaging.EndianConverter.IndexOf(Imaging.FormatHandler.GetBuffer(), endMarker, div - endMarker.Length - 1, bufferSize);
                
                if(p == -1)
                {
                    p = Imaging.EndianConverter.IndexOf(Imaging.FormatHandler.GetBuffer(), altEndMarker, div - altEndMarker.Length - 1, bufferSize);
                }
                
                if(p >= 0)
                {
                    // p - div is the match's offset within the bytes just read. For example, on
                    // the first pass a match at p = 1,500 with a 7-character marker gives length
                    // 476 + 7 = 483. The primary marker's length is added whichever marker
                    // matched.
                    length += p - div + endMarker.Length;
                    return;
                }
                
                // If no match is found after 10,000 passes, the loop ends and length is
                // 10,240,000.
                length += div;
            }
        }        
    }
}
