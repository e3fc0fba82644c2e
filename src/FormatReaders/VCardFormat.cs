/*
 * Recognizes vCard text by fixed letters at the start and measures a file as a run of consecutive
 * cards, each spanning a begin marker to an end marker. Recover drives FindCardEnd; Decode only
 * reports text status.
 */
using System.IO;
using System.Drawing;
using System.Text;
using App.Errors;
using Imaging;
using Framework;
using ViewModels;

namespace FormatReaders
{
	public class VCardFormat : FormatHandler
	{
		public VCardFormat()
		{
			this.Descriptors().Add (new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, "vCard File", "*.vcf"));
		}
			
		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;
			
			// Bytes 3, 4 and 8 are not checked and may hold any value.
			if (bytes[0] == 'B' &&
				bytes[1] == 'E' && 
				bytes[2] == 'G' && 
				bytes[5] == ':' && 
				bytes[6] == 'V' && 
				bytes[7] == 'C' && 
				bytes[9] == 'R' && 
				bytes[10] == 'D')
			{
				df = this.Descriptors()[0];
			}
			
			return df;
		}
		
		public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			errorState = LoadStatus.Text;
		}
	
		public override void Recover(DiskReader diskReader, FileItem item)
		{
			using (SourceStream reader = new SourceStream(diskReader, item.TotalBytes))
			{
				string name = Messages.aC();
				FindCardEnd(ref item.Size, reader, ref name, false);
			}
        }

		public void FindCardEnd(ref long lastOffset, Stream stream, ref string name, bool fullread)
		{
			lastOffset = 0;
			
			byte[] beginSearch = Encoding.ASCII.GetBytes(Messages.aAG());
			byte[] endSearch = Encoding.ASCII.GetBytes(Messages.aAg());
			byte[] headerBuffer = FormatHandler.GetBuffer();
			
			while (true)
			{
				// ReadExactly throws if fewer than 14 bytes remain.
				stream.ReadExactly(headerBuffer, 0, 14);
				bool foundHeader = false;
				// The begin marker may start at offset 0, 1 or 2 of the block; its bytes 3 and 4
				// are not compared.
				for (int curOffset = 0; curOffset < 3; curOffset++)
				{
					if (headerBuffer[curOffset] == beginSearch[0] &&
					    headerBuffer[curOffset + 1] == beginSearch[1] &&
					    headerBuffer[curOffset + 2] == beginSearch[2] &&
					    
					    headerBuffer[curOffset + 5] == beginSearch[5] &&
					    headerBuffer[curOffset + 6] == beginSearch[6] &&
					    headerBuffer[curOffset + 7] == beginSearch[7])
					{
						foundHeader = true;
						break;
					}
				}
				
				if (!foundHeader)
				{
					break;
				}
				
				// The whole 14-byte block is counted, whatever offset the marker was found at.
				lastOffset += 14;
				
				// The end marker is searched for within 10,000,000 bytes. If it is not found, the
				// loop ends with the length counted so far.
				if (!EndianConverter.SeekPattern(stream, endSearch, 10000000L, ref lastOffset, 0))
				{
					break;
				}
				lastOffset += endSearch.Length;
				
				// Moves past the end marker so the next pass tests for another card right after
				// it.
				stream.Seek(endSearch.Length, SeekOrigin.Current);
			}
						
			if (lastOffset > 0)
			{
				// 2 is added only when at least one card was measured; a stream with no card gives
				// 0.
				lastOffset += 2;
			}
		}
	}
}
