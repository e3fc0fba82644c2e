/*
 * Serves reads from a file that stores a disk image as fixed-size clusters located through a table
 * of 32-bit entries. The constructor reads a 512-byte header, checks its text signature and sizes,
 * and loads the whole table. Reads then go through FillBuffer, which calls ReadChunk for each
 * chunk_size piece. ReadChunk keeps only the most recently loaded cluster in bufferblock;
 * buffer_index tracks it, and OnBufferReset clears it.
 */
using System;
using System.Text;
using App.Errors;
using FileFormats;
using Framework;
using Imaging;

namespace App.Views
{
	public class PackedReader : BufferedFileReader
	{
		private readonly long cluster_count;
		private readonly long cluster_size;
		/// <summary>
		/// Number of chunks per cluster. For example, a 65536-byte cluster with 4096-byte chunks
		/// holds 16.
		/// </summary>
		private readonly long clusters_per_datablock;
		private readonly int chunk_size;
		private readonly byte[] header;
		private readonly uint[] cluster_index;
		private readonly long data_offset;
		private readonly long alloc_offset;
		private readonly byte[] bufferblock;

		public PackedReader(string filename, int bytesPerSector) : base(filename, bytesPerSector)
		{
			buffer_index = -1;
			header = new byte[0x10000];
			Reader.Read(header, 0, 512);

			int offset = 0;

			string keyfileType = EndianConverter.CleanText(Encoding.ASCII.GetString(header, offset, 64));
			offset += 64;

			if (!keyfileType.StartsWith(Messages.alo()) || !keyfileType.Contains(Messages.alP()))
			{
				throw new ApplicationException(Messages.QV());
			}
			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			// The values parsed above are discarded, and the layout resumes at byte 340.
			offset = 340;

			long clusterindexoffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			data_offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			chunk_size = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			offset += 4;

			SetLength((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(header, offset)));
			offset += 8;

			SetSectorCount(GetLength() / SectorSize());

			cluster_size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			// These checks keep clusters_per_datablock at least one and the cluster buffer within
			// the array size limit.
			if (chunk_size <= 0 || cluster_size < chunk_size || cluster_size > Array.MaxLength)
			{
				throw new ApplicationException(Messages.QV());
			}

			clusters_per_datablock = cluster_size / chunk_size;

			bufferblock = new byte[cluster_size];

			alloc_offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			cluster_count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			// The table must fit in one array and cannot need more bytes than the file holds.
			if (cluster_count > Array.MaxLength / 4 || cluster_count * 4 > DataStream.Length)
			{
				throw new ApplicationException(Messages.QV());
			}

			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, offset));
			offset += 4;

			cluster_index = new uint[cluster_count];

			byte[] clusterbuf = new byte[cluster_count * 4];

			int read = ReadAtPadded(clusterindexoffset, clusterbuf, 0, clusterbuf.Length, Messages.alp());
			for (int j = 0; j < cluster_count; j++)
			{
				// Entries past the bytes actually read become 0xFFFFFFFF, which LoadBlock treats
				// as an unallocated cluster.
				cluster_index[j] = (j * 4 < read)
					? EndianConverter.FromLittleEndian(BitConverter.ToUInt32(clusterbuf, j * 4))
					: 0xFFFFFFFF;
			}

			((DiskReader)this).SetFormatName(Messages.alQ());
			SetDescription(Messages.alq());
		}

		private long buffer_index;

		protected override void ReadBlock(int count)
		{
			FillBuffer(count, chunk_size, ReadChunk);
		}

		protected override void OnBufferReset()
		{
			buffer_index = -1;
		}

		/// <summary>
		/// Example with 16 chunks per cluster and 4096-byte chunks: chunk 35 lies in cluster 2 at
		/// byte 3*4096. buffer_index is cleared before loading, so a failed load does not leave the
		/// old cluster marked as current.
		/// </summary>
		private void ReadChunk(long chunk, byte[] buffer, int index, int count)
		{
			long block = chunk / clusters_per_datablock;
			if (block >= cluster_count)
			{
				throw new ApplicationException(Messages.alR());
			}
			if (buffer_index != block)
			{
				buffer_index = -1;
				LoadBlock(block);
				buffer_index = block;
			}
			int offset = (int)(chunk % clusters_per_datablock) * chunk_size;
			Array.Copy(bufferblock, offset, buffer, index, count);
		}

		private void LoadBlock(long index)
		{
			uint block = cluster_index[index];
			// Both sentinel entries stand for clusters with no stored data, which read as zeros.
			if (block == uint.MaxValue || block == 0xfffffffe)
			{
				Array.Clear(bufferblock, 0, bufferblock.Length);
				return;
			}
			// Stored cluster number block sits after block slots of cluster_size + alloc_offset
			// bytes past data_offset. Its data begins alloc_offset bytes into its slot.
			long position = data_offset + block * (cluster_size + alloc_offset) + alloc_offset;
			ReadAtPadded(position, bufferblock, 0, bufferblock.Length, Messages.alr() + index);
		}
	}
}
