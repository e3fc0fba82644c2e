using System;
using System.IO;
using System.Text;
using App.Errors;
using Imaging;

namespace FileFormats {
	//reads a file through a sector-aligned buffer
	public class BufferedFileReader:DiskReader {
		//path of the file
		private readonly string path;
		protected Stream DataStream;
		protected BinaryReader Reader;
		//warnings logged
		private int warningCount=0;
		//errors encountered
		private int errorCount=0, lastResetErrorCount=0;

		public BufferedFileReader(string p, int q):base(p, q) {
			path=p;
			Open();
		}
		~BufferedFileReader() { this.CloseStream(); }

		public override void CloseStream() { EndianConverter.DisposeQuietly(DataStream); }

		protected override bool OpenFile() {
			this.CloseStream();
			DataStream=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			// leaveOpen keeps DataStream open when Reader is disposed.
			Reader=new BinaryReader(DataStream, Encoding.UTF8, true);
			return true;
		}

		protected void FillBuffer(int length,int sectorSize,System.Action<long,byte[],int,int> readSector) {
			if(Cd<Ce||Cd+length>Ce+CF) {
				// OnBufferReset runs once per fill, only if errors were recorded since the
				// previous reset.
				if(errorCount!=lastResetErrorCount) {
					this.OnBufferReset(); lastResetErrorCount=errorCount;
				}
				long start=this.BufferStartFor(CF);
				//the last read is likely a partial one
				if(start+CF>GetLength()) start=GetLength()-CF;
				// Rounds down: with 512-byte sectors, start 1300 becomes 1024.
				start=start/sectorSize*sectorSize;	//align to sector
				// Start can be negative when GetLength() is smaller than CF.
				if(start<0)		start=0;
				Ce=0x0FFFFFFFFFFFFFFF;
				long sector=start/sectorSize;
				//bytes left to read
				int remaining=(int)System.Math.Min((long)CF, GetLength()-start);
				//bytes read
				int position=0;
				while(remaining>0) {
					int chunk=System.Math.Min(sectorSize, remaining);
					readSector(sector, CH, position, chunk);
					sector++; position+=chunk; remaining-=chunk;
				}
				//mark the rest of the buffer as unpopulated
				System.Array.Clear(CH, position, CF-position);
				// Assigned only after every chunk is read, so an exception from readSector leaves
				// the sentinel.
				Ce=start;
			}
		}
		protected int ReadAtPadded(long offset,byte[] buffer,int index,int count,string source) {
			int bytesRead=0; string error=null;
			try {
				// A negative offset skips the read, so the whole range is zero-filled and logged.
				if(offset>=0) { DataStream.Seek(offset, SeekOrigin.Begin); bytesRead=DataStream.ReadAtLeast(buffer.AsSpan(index, count), count, false); }
			} catch(IOException x) { error=x.Message; this.RecordError(); }
			if(bytesRead<count) {
				//there may have been a read error, so fill the rest of the buffer
				System.Array.Clear(buffer, index+bytesRead, count-bytesRead);
				this.LogWarning((count-bytesRead)+Framework.Messages.nK()+count+Framework.Messages.nk()+source+Framework.Messages.fs()+offset+Framework.Messages.nL()+(error??(offset<0?Framework.Messages.nM():Framework.Messages.nl()))+Framework.Messages.nm());
			}
			return bytesRead;
		}
		protected void RecordError() { errorCount++; }
		protected virtual void OnBufferReset() { }
		protected void LogWarning(string p) {
			// Every warning is counted; only the first 100 are logged.
			if(warningCount++<100) EndianConverter.Log(this.GetType().Name+Framework.Messages.BQ()+p);
		}
	}
}
