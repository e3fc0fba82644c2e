/*
 * Tests of the Apple volume readers on disk images built at run time: an HFS image made with the
 * hfsutils tools, an HFS+ volume and an Apple partition map written byte by byte here, and an APFS
 * container made by mkapfs. Each test writes the image to a temporary file and opens it through
 * DiskReader.Create. It then either constructs a volume directly or lets VolumeBase.FindVolumes
 * discover it. Scan registers both handlers, runs ScanVolume and flattens the returned tree, so
 * assertions can find an item by caption at any depth. Put16 and Put32 write big-endian values,
 * the byte order of both Apple formats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Errors;
using DiskDigger;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    public class AppleVolumeTests
    {
        /// <summary>A 4 MiB HFS image (hfsutils) with hello.txt at the root and Sub:inner.txt.</summary>
        private static string MakeHfsImage()
        {
            string image = Path.GetTempFileName();
            string text = Path.GetTempFileName();
            // 4 << 20 bytes is a zero-filled 4 MiB image.
            File.WriteAllBytes(image, new byte[4 << 20]);
            File.WriteAllText(text, "hello\n");
            // hformat also mounts the new image as hfsutils' current volume, so the next commands
            // take colon paths on it until humount releases it.
            Run("hformat", "-l Test " + image);
            // -r copies the file's bytes raw, without text conversion.
            Run("hcopy", "-r " + text + " :hello.txt");
            Run("hmkdir", ":Sub");
            Run("hcopy", "-r " + text + " :Sub:inner.txt");
            Run("humount", "");
            File.Delete(text);
            return image;
        }

        private static void Put16(byte[] data, int offset, int value)
        {
            // Big-endian: 0x1234 gives data[offset] = 0x12 and data[offset + 1] = 0x34; bits above
            // 16 are dropped.
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        private static void Put32(byte[] data, int offset, long value)
        {
            // Shifts of 24, 16, 8 and 0 put the most significant byte first; only the low 32 bits
            // of the long are kept.
            for (int i = 0; i < 4; i++) data[offset + i] = (byte)(value >> (24 - i * 8));
        }

        /// <summary>
        /// An HFS+ volume built here (Debian has no mkfs.hfsplus): 4096-byte blocks, 64 blocks;
        /// the catalog in blocks 1-2 (a header node and one leaf), hello.txt's data in block 3,
        /// Sub:inner.txt's in block 4. Catalog keys are (parent id, UTF-16 name), in order.
        /// </summary>
        internal static byte[] MakeHfsPlusImage()
        {
            const int block = 4096;
            byte[] data = new byte[64 * block];
            // The volume header starts at byte 1024 of the volume.
            int vh = 1024;
            data[vh] = (byte)'H';
            data[vh + 1] = (byte)'+';
            Put16(data, vh + 2, 4);
            Put32(data, vh + 32, 2);        // files
            Put32(data, vh + 36, 2);        // folders
            Put32(data, vh + 40, block);
            // Block size and block count agree with the array: 64 * 4096 bytes.
            Put32(data, vh + 44, 64);
            Put32(data, vh + 64, 19);       // next catalog id
            // After the header fields at 112 come 80-byte fork records; skipping two reaches the
            // third, the catalog's.
            int catalogFork = vh + 112 + 2 * 80;
            // Logical size 8192 goes in the low half of the 64-bit field; 2 blocks in total, then
            // one extent starting at block 1 and 2 blocks long.
            Put32(data, catalogFork + 4, 2 * block);
            Put32(data, catalogFork + 12, 2);
            Put32(data, catalogFork + 16, 1);
            Put32(data, catalogFork + 20, 2);

            // Header node (node 0).
            int header = block;
            data[header + 8] = 1;
            Put16(data, header + 10, 3);
            Put16(data, header + 14, 1);    // depth
            Put32(data, header + 16, 1);    // root node
            Put32(data, header + 20, 8);    // leaf records
            // The first and last leaf are both node 1, the only leaf.
            Put32(data, header + 24, 1);
            Put32(data, header + 28, 1);
            Put16(data, header + 32, block);
            Put16(data, header + 34, 516);
            Put32(data, header + 36, 2);    // total nodes
            // Record offsets are stored backwards from the node's end: 14 is the first record,
            // just after the 14-byte node descriptor, then 120 and 248.
            Put16(data, header + block - 2, 14);
            Put16(data, header + block - 4, 120);
            Put16(data, header + block - 6, 248);

            // Leaf node (node 1).
            int leaf = 2 * block;
            // 0xFF is -1 as a signed byte, the leaf kind; byte 9 sets height 1.
            data[leaf + 8] = 0xFF;
            data[leaf + 9] = 1;
            // Records start after the 14-byte node descriptor.
            int position = leaf + 14;
            int count = 0;
            int Key(uint parent, string name)
            {
                // Each record's offset is written into the table at the node's end, entry count +
                // 1 counted back from the last two bytes, before the record itself.
                Put16(data, leaf + block - 2 * (count + 1), position - leaf);
                count++;
                // The key length leaves out its own two bytes: 6 for parent id and name length,
                // plus 2 per UTF-16 unit, so "Sub" gives 12.
                Put16(data, position, 6 + name.Length * 2);
                Put32(data, position + 2, parent);
                Put16(data, position + 6, name.Length);
                System.Text.Encoding.BigEndianUnicode.GetBytes(name).CopyTo(data, position + 8);
                // Returns where the record data begins, just past the key.
                return position + 8 + name.Length * 2;
            }
            // A folder record: type 1, the folder id at +8, 88 bytes long.
            void Folder(uint parent, string name, uint id)
            {
                int r = Key(parent, name);
                Put16(data, r, 1);
                Put32(data, r + 8, id);
                position = r + 88;
            }
            // A file record: type 2, the id at +8, and a data fork at +88 holding the size's low
            // half, one block in total and one one-block extent; the text goes into its block, so
            // block 3 starts at byte 12288.
            void AddFile(uint parent, string name, uint id, int dataBlock, string text)
            {
                int r = Key(parent, name);
                Put16(data, r, 2);
                Put32(data, r + 8, id);
                Put32(data, r + 88 + 4, text.Length);
                Put32(data, r + 88 + 12, 1);
                Put32(data, r + 88 + 16, dataBlock);
                Put32(data, r + 88 + 20, 1);
                System.Text.Encoding.ASCII.GetBytes(text).CopyTo(data, dataBlock * block);
                position = r + 248;
            }
            // A thread record is keyed by the item's own id with an empty name, and holds the
            // parent id and the item's name; kind 3 serves folders, 4 files.
            void Thread(uint id, int kind, uint parent, string name)
            {
                int r = Key(id, "");
                Put16(data, r, kind);
                Put32(data, r + 4, parent);
                Put16(data, r + 8, name.Length);
                System.Text.Encoding.BigEndianUnicode.GetBytes(name).CopyTo(data, r + 10);
                position = r + 10 + name.Length * 2;
            }
            // Calls go in ascending key order, parent id first, then names compared without case
            // ("hello.txt" before "Sub"); the leaf's records must stay sorted.
            Folder(1, "Test", 2);
            Thread(2, 3, 1, "Test");
            AddFile(2, "hello.txt", 16, 3, "hello\n");
            Folder(2, "Sub", 17);
            Thread(16, 4, 2, "hello.txt");
            Thread(17, 3, 2, "Sub");
            AddFile(17, "inner.txt", 18, 4, "inner\n");
            Thread(18, 4, 17, "inner.txt");
            // The record count goes into the node descriptor once all records are written.
            Put16(data, leaf + 10, count);
            // One more offset after the last record marks where free space begins, so the table
            // holds count + 1 entries.
            Put16(data, leaf + block - 2 * (count + 1), position - leaf);
            return data;
        }

        private static List<FolderItem> Scan(VolumeBase volume)
        {
            List<FolderItem> found = null;
            // The completed handler captures the top-level items; the progress handler returns
            // true each time.
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            // The result must be set by the time ScanVolume returns.
            Assert.NotNull(found);
            List<FolderItem> all = new List<FolderItem>();
            // Depth-first flattening in which a null Children list counts as empty, so leaves end
            // the recursion.
            void Walk(List<FolderItem> items)
            {
                foreach (FolderItem item in items ?? new List<FolderItem>())
                {
                    all.Add(item);
                    Walk(item.Children);
                }
            }
            Walk(found);
            return all;
        }

        private static string WriteImage(byte[] data)
        {
            string image = Path.GetTempFileName();
            File.WriteAllBytes(image, data);
            return image;
        }

        [Fact]
        public void AnHfsVolumeStopsAtItsHiddenNameEncoding()
        {
            // HFS names are decoded with the encoding named by the hidden string NameEncoding; its
            // placeholder is no encoding name, so the catalog can't be read and the disk lists no
            // volume (README, hidden-string effects).
            string image = MakeHfsImage();
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            // Built directly, the partition throws; FindVolumes gets the same failure but adds no
            // volume and throws nothing.
            Assert.Throws<ArgumentException>(() => new HfsPartition(disk, 0));
            VolumeBase.FindVolumes(disk, false);
            Assert.Empty(disk.Volumes);
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void ListsTheFilesOfAnHfsPlusVolume()
        {
            string image = WriteImage(MakeHfsPlusImage());
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            HfsPlusVolume volume = Assert.IsType<HfsPlusVolume>(Assert.Single(disk.Volumes));
            List<FolderItem> all = Scan(volume);
            FolderItem hello = all.Single(i => i.Caption == "hello.txt");
            // 6 is the length of "hello\n".
            Assert.Equal(6, hello.Size);
            // The scan lists files; the folder shows in the path of the file inside it.
            FolderItem inner = all.Single(i => i.Caption == "inner.txt");
            Assert.Contains("Sub", volume.GetPath(inner));
            Assert.False(volume.IsDirectory(inner));
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(hello, data, 0);
            Assert.Equal("hello\n", System.Text.Encoding.ASCII.GetString(data.ToArray()));
            disk.Close();
            File.Delete(image);
        }

        /// <summary>
        /// An Apple partition map written here: the map's own entry in sector 1, the HFS+
        /// partition's in sector 2, the volume from sector 64.
        /// </summary>
        internal static byte[] MakeApplePartitionMap()
        {
            byte[] volume = MakeHfsPlusImage();
            // 64 sectors of map space come before the volume's copy.
            byte[] disk = new byte[64 * 512 + volume.Length];
            void Entry(int sector, uint start, uint count)
            {
                // Each entry's start and count are big-endian 32-bit values at +8 and +12; byte 7
                // gives the number of map entries, 2.
                int o = sector * 512;
                disk[o] = 0x50;
                disk[o + 1] = 0x4D;
                disk[o + 7] = 2;
                Put32(disk, o + 8, start);
                Put32(disk, o + 12, count);
            }
            disk[0] = 0x45;
            disk[1] = 0x52;
            // The map's own entry covers sectors 1 to 63.
            Entry(1, 1, 63);
            // The volume is 262144 bytes, so 512 sectors starting at sector 64.
            Entry(2, 64, (uint)(volume.Length / 512));
            volume.CopyTo(disk, 64 * 512);
            return disk;
        }

        [Fact]
        public void FindsAnHfsPlusVolumeInAnApplePartitionMap()
        {
            string image = WriteImage(MakeApplePartitionMap());

            DiskReader reader = DiskReader.Create(image, 512, true, false);
            reader.Open();
            VolumeBase.FindVolumes(reader, false);
            VolumeBase found = Assert.Single(reader.Volumes);
            Assert.IsType<HfsPlusVolume>(found);
            // The volume starts at byte 64 * 512 = 32768 of the disk.
            Assert.Equal(64L * 512, found.GetStartOffset());
            Assert.Contains(Scan(found), i => i.Caption == "inner.txt");
            reader.Close();
            File.Delete(image);
        }

        [Fact]
        public void ADamagedHfsPlusCatalogIsRefused()
        {
            // The catalog's header node gets a node size of zero: the volume refuses to open, and
            // the disk lists no volume.
            byte[] data = MakeHfsPlusImage();
            // Both bytes of the 16-bit node-size field, at offset 32 of the header node, are
            // cleared.
            data[4096 + 32] = 0;
            data[4096 + 33] = 0;
            string image = WriteImage(data);

            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            // The constructor throws ApplicationException, and FindVolumes, meeting the same,
            // lists nothing.
            Assert.Throws<ApplicationException>(() => new HfsPlusVolume(disk, 0));
            VolumeBase.FindVolumes(disk, false);
            Assert.Empty(disk.Volumes);
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void AnApfsContainerStopsAtItsHiddenMagic()
        {
            // mkapfs (apfsprogs) makes an empty container and volume. The container and volume
            // superblocks are recognised by magic strings that are hidden getters; their
            // placeholders never match, so the volume opens with the code's "no volume" label
            // and lists nothing (README, hidden-string effects).
            string image = Path.GetTempFileName();
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                // FileMode.Open because GetTempFileName has already created the file; the length
                // grows to 128 MiB for mkapfs to format.
                stream.SetLength(128L << 20);
            }
            Run("mkapfs", "-L Test " + image);
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            ApfsRecovery.ApfsVolume volume = new ApfsRecovery.ApfsVolume(disk, 0);
            Assert.Null(volume.Volume);
            Assert.Equal(Framework.Messages.NoVolumeFound(), volume.VolumeLabel);
            List<FolderItem> found = null;
            ProgressStage last = ProgressStage.Started;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => { last = stage; return true; });
            volume.ScanVolume();
            // With no volume found the completed handler is never called, yet the progress handler
            // still reaches the Finished stage.
            Assert.Null(found);
            Assert.Equal(ProgressStage.Finished, last);
            disk.Close();
            File.Delete(image);
        }
    }
}
