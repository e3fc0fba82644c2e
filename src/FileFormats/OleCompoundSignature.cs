/*
 * Recognizes compound-file containers by a six-byte header signature, tells document kinds apart
 * by the entry names in the directory, and estimates their length for recovery from the allocation
 * table. Identify calls Classify whenever a DiskReader is supplied. Classify walks the directory
 * sector chain collecting names, then picks one of the eighteen descriptors registered in the
 * constructor through an ordered series of name tests. Recover calls MeasureLength, which reads
 * the header, DIFAT and FAT sectors and trims trailing free entries to size the file.
 */
using System.Text;
using App.Errors;
using Framework;
using Imaging;
using ViewModels;
using static System.BitConverter;

namespace FileFormats;

public class OleCompoundSignature : FormatHandler
{
    public OleCompoundSignature()
    {
        // Classify returns descriptors by index, so reordering or inserting entries here changes
        // which kind a name match reports. Index 0 is also the result when no reader is given.
        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LA(),
                Messages.po()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.Lg(),
                Messages.pP()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.Lc(),
                Messages.pp()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.kx(),
                Messages.pQ()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.kx(),
                Messages.pq()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.Lc(),
                Messages.pR()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.Lc(),
                Messages.pr()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LB(),
                Messages.pS()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LC(),
                Messages.ps()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LC(),
                Messages.pT()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LC(),
                Messages.pt()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LB(),
                Messages.pU()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LB(),
                Messages.pu()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LC(),
                Messages.pV()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.kx(),
                Messages.pv()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.LB(),
                Messages.pW()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Documents,
                true,
                Messages.kx(),
                Messages.pw()
            )
        );

        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Other,
                true,
                Messages.kx(),
                Messages.pX()
            )
        );
    }

    public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
    {
        FormatDescriptor ans = null;
        // A signature match without a reader yields descriptor 0; with a reader, the directory
        // names decide.
        if (
            bytes[0] == 208
            && bytes[1] == 207
            && bytes[2] == 17
            && bytes[3] == 224
            && bytes[4] == 161
            && bytes[5] == 177
        )
        {
            if (reader is null)
            {
                ans = Descriptors()[0];
            }
            else
            {
                // Any exception while reading the directory is logged with the descriptor name and
                // offset, and the result stays null, so the match is dropped.
                try
                {
                    ans = Classify(offset, reader);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(
                        $"{Messages.px()}{Descriptors()[0].Name()}{Messages.Bc()}{offset}{Messages.BQ()}{ex.Message}"
                    );
                }
            }
        }

        return ans;
    }

    public override void Decode(
        Stream stream,
        ref System.Drawing.Image image,
        ref string text,
        ref LoadStatus status,
        PropertyWriter properties,
        bool preview
    )
    {
        image = null;
        status = LoadStatus.Text;
        // Only the first min(length, 65535) bytes go to ExtractText, and the result is shown as
        // text instead of an image.
        text = EndianConverter.ExtractText(
            stream,
            (stream.Length > 65535) ? 65535 : ((int)stream.Length)
        );
    }

    public override void Recover(DiskReader reader, FileItem item)
    {
        item.Size = MeasureLength(item.TotalBytes, reader);
    }

    private long MeasureLength(long offset, DiskReader reader)
    {
        long result = 0L;
        reader.Seek(offset);
        int pos = 0;
        reader.Read(GetBuffer(), 0, 512);
        // pos walks the header field by field: sector shift at offset 30, FAT sector count at 44,
        // first DIFAT sector at 68, DIFAT sector count at 72. It ends at 76, where the 109 header
        // DIFAT entries start.
        pos += 24;
        pos += 2;
        pos += 2;
        pos += 2;
        ushort sectorShift = EndianConverter.FromLittleEndian(
            ToUInt16(
                GetBuffer(),
                pos
            )
        );

        pos += 2;
        pos += 2;
        uint sectorSize = 1u << sectorShift;
        pos += 2;
        pos += 4;
        pos += 4;
        // Only shifts 9 and 12 (512- or 4096-byte sectors) are accepted; any other value gives a
        // length of 0.
        if (sectorShift != 9 && sectorShift != 12)
        {
            return result;
        }

        uint fatSectors = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        uint firstDifatSector = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        uint difatSectors = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        // Zero FAT sectors, more than 50 DIFAT sectors, or more FAT sectors than the header and
        // DIFAT can list all give 0. Example: 512-byte sectors with no DIFAT sectors allow up to
        // 109 FAT sectors.
        if (fatSectors == 0u || difatSectors > 50u || fatSectors > 109u + difatSectors * (sectorSize - 1u))
        {
            return 0L;
        }

        // The upper bound is the header sector plus one sector per FAT entry. Example: shift 9
        // with one FAT sector gives 512 + (512 / 4) × 512 = 66048 bytes. This bound is returned
        // whenever the tables below cannot be read consistently.
        result = sectorSize + ((fatSectors << sectorShift) / 4u << sectorShift);
        if (fatSectors > 256u)
        {
            return result;
        }

        if (difatSectors > 256u)
        {
            return result;
        }

        // The buffer holds the 436 header bytes (109 entries) followed by room for every DIFAT
        // sector.
        byte[] difat = new byte[436 + ((int)difatSectors << sectorShift)];
        Array.Copy(
            GetBuffer(),
            pos,
            difat,
            0,
            436
        );

        if (difatSectors > 0u)
        {
            int difatPos = 436;
            uint sector = firstDifatSector;
            // Follows the DIFAT chain until the count is reached or the next-sector value is
            // uint.MaxValue or one less. A sector placed beyond the bound ends measurement at that
            // bound.
            for (int index = 0; index < difatSectors && sector != uint.MaxValue && sector != 4294967294u; index++)
            {
                uint sectorOffset = sectorSize + (sector << sectorShift);
                if (sectorOffset > result)
                {
                    return result;
                }

                reader.Seek(offset + sectorOffset);
                reader.Read(
                    difat,
                    difatPos,
                    4 * (int)((index < difatSectors) ? 128u : ((fatSectors - 109u) % 127u))
                );

                // With 512-byte sectors each read places 128 entries at difatPos, which then
                // advances by 127 entries. The next sector therefore overwrites the last entry,
                // the link read just below. Example: index 0 fills entries 109 to 236, the link is
                // entry 236, and difatPos moves from 436 to 944.
                difatPos += 4 * ((1 << sectorShift) / 4 - 1);
                sector = EndianConverter.FromLittleEndian(
                    ToUInt32(difat, 4 * (109 + index * ((1 << sectorShift) / 4 - 1) + 127))
                );
            }
        }

        // Each FAT sector needs one 4-byte DIFAT entry; if the buffer holds fewer, the bound is
        // returned.
        if (fatSectors * 4u > difat.Length)
        {
            return result;
        }

        byte[] fat = new byte[(int)fatSectors << sectorShift];
        // FAT sectors are copied in DIFAT order, so entry n of the combined table sits at byte 4n
        // of fat.
        for (int index = 0; index < fatSectors; index++)
        {
            uint sectorOffset = sectorSize
                + (
                    EndianConverter.FromLittleEndian(
                        ToUInt32(
                            difat,
                            index * 4
                        )
                    ) << sectorShift
                );

            if (sectorOffset > result)
            {
                return result;
            }

            reader.Seek(offset + sectorOffset);
            int fatPos = index << sectorShift;
            reader.Read(fat, fatPos, 1 << sectorShift);
        }

        int freeEntries = 0;
        // Counts all-ones entries backwards from the last FAT entry, stopping at the first used
        // one or at the first entry of the last FAT sector, so only that sector's tail is trimmed.
        // Shift binds looser than subtraction, so the limit is ((fatSectors - 1) << sectorShift) /
        // 4.
        for (uint entry = (fatSectors << sectorShift) / 4u - 1u;
            entry > (fatSectors - 1u << sectorShift) / 4u && EndianConverter.FromLittleEndian(
                    ToUInt32(
                        fat,
                        (int)entry * 4
                    )
                ) == uint.MaxValue;
            entry--)
        {
            freeEntries++;
        }

        // Example: one 512-byte FAT sector whose last 100 entries are free gives 512 + (128 - 100)
        // × 512 = 14848 bytes.
        result = sectorSize + ((fatSectors << sectorShift) / 4u - freeEntries << sectorShift);
        return result;
    }

    /// <summary>
    /// Reads the header at the same offsets as MeasureLength, then walks the directory chain and
    /// keeps names shorter than 32 characters from each 128-byte entry. It returns null if the
    /// header is rejected or no name is collected.
    /// </summary>
    private FormatDescriptor Classify(long offset, DiskReader reader)
    {
        FormatDescriptor result = null;
        List<string> names = new List<string>();
        reader.Seek(offset);
        int pos = 0;
        reader.Read(GetBuffer(), 0, 512);
        pos += 24;
        pos += 2;
        pos += 2;
        pos += 2;
        ushort sectorShift = EndianConverter.FromLittleEndian(
            ToUInt16(
                GetBuffer(),
                pos
            )
        );

        pos += 2;
        pos += 2;
        uint sectorSize = 1u << sectorShift;
        pos += 2;
        pos += 4;
        pos += 4;
        if (sectorShift != 9 && sectorShift != 12)
        {
            return result;
        }

        uint fatSectors = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        // The first directory sector is read at offset 48, between the FAT count and the DIFAT
        // count.
        uint firstDirectorySector = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        pos += 4;
        uint difatSectors = EndianConverter.FromLittleEndian(
            ToUInt32(
                GetBuffer(),
                pos
            )
        );

        pos += 4;
        // More than 1024 FAT or DIFAT sectors rejects the file.
        if (fatSectors > 1024u)
        {
            return result;
        }

        if (difatSectors > 1024u)
        {
            return result;
        }

        int fatEntries = 0;
        uint fatOffset = 0u;
        // With no FAT sectors, links are looked up in the header at offset 76 and only 109 entries
        // are allowed. Otherwise they come from the FAT sector named by the first header DIFAT
        // entry. Example: sector 3 with shift 9 is at 3 × 512 + 512 = 2048.
        if (fatSectors == 0)
        {
            fatOffset = (uint)pos;
            fatEntries = 109;
        }
        else
        {
            fatOffset = (
                EndianConverter.FromLittleEndian(
                    ToUInt32(
                        GetBuffer(),
                        pos
                    )
                ) << sectorShift
            )
                + sectorSize;

            fatEntries = (int)((fatSectors << sectorShift) / 4u);
        }

        if (fatEntries > 65535)
        {
            return result;
        }

        // The same upper bound MeasureLength starts from; directory entries or link positions
        // beyond it stop the walk.
        long fileEnd = sectorSize + ((fatSectors << sectorShift) / 4u << sectorShift);
        uint visited = 0u;
        bool flag = false;
        // Each pass scans one directory sector, then reads that sector's link into buffer offset
        // 0, which the loop update turns into the next sector. The walk stops at 4294967294, at
        // any sector not below fatEntries, or after fatEntries passes, which bounds a cyclic
        // chain.
        for (uint sector = firstDirectorySector; sector < fatEntries && visited < fatEntries;
            sector = EndianConverter.FromLittleEndian(
                ToUInt32(
                    GetBuffer(),
                    0
                )
            ),
            visited++)
        {
            if (sector == 4294967294u)
            {
                break;
            }

            uint entryOffset = sectorSize + (sector << sectorShift);
            // A sector holds sectorSize / 128 entries: 4 for 512-byte sectors, 32 for 4096-byte
            // ones.
            for (uint entry = 0u; entry < sectorSize / 128u; entry++)
            {
                if (entryOffset > fileEnd)
                {
                    flag = true;
                    break;
                }

                reader.Seek(offset + entryOffset);
                reader.Read(GetBuffer(), 0, 128);
                pos = 0;
                // The name is the first 64 bytes read as UTF-16 (32 characters); the 2-byte field
                // after it gives a byte count turned into characters below.
                string text = Encoding.Unicode.GetString(GetBuffer(), pos, 64);
                pos += 64;
                ushort nameLength = EndianConverter.FromLittleEndian(
                    ToUInt16(
                        GetBuffer(),
                        pos
                    )
                );

                pos += 2;
                // Example: a field of 12 gives 12 / 2 - 1 = 5 characters. A field of 0 or 1 wraps
                // to 65535, which exceeds 2048 and ends the whole walk.
                nameLength = (ushort)(nameLength / 2 - 1);
                if (nameLength > 2048)
                {
                    flag = true;
                    break;
                }

                if (nameLength < 32)
                {
                    text = text.Substring(0, nameLength);

                    // The byte after the length field must be nonzero for the name to be kept; a
                    // zero ends this sector's scan and moves on to the link.
                    if (GetBuffer()[pos++] == 0)
                    {
                        break;
                    }

                    names.Add(text);
                }

                entryOffset += 128u;
            }

            if (flag)
            {
                break;
            }

            // The link sits at fatOffset plus four bytes per sector number; beyond fileEnd the
            // walk stops.
            int fatPosition = (int)sector * 4 + (int)fatOffset;
            if (fatPosition > fileEnd)
            {
                break;
            }

            reader.Seek(offset + fatPosition);
            reader.Read(GetBuffer(), 0, 4);
        }

        // Tests run in order and the first match wins, so names satisfying several rules get the
        // earliest. Exact matches use Contains on the list and partial ones use Find with a
        // substring test. Index 13 is reached by two rules.
        if (names.Contains(Messages.pY()))
        {
            return Descriptors()[0];
        }

        if (names.Contains(Messages.py()))
        {
            return Descriptors()[1];
        }

        if (names.Find(text => text.Contains(Messages.aHi())) is not null)
        {
            return Descriptors()[2];
        }

        if (names.Find(text => text.Contains(Messages.aHJ())) is not null)
        {
            return Descriptors()[3];
        }

        if (names.Find(text => text.Contains(Messages.aHj())) is not null)
        {
            return Descriptors()[8];
        }

        if (names.Find(text => text.Contains(Messages.aHK())) is not null)
        {
            return Descriptors()[9];
        }

        if (names.Contains(Messages.pZ()) || names.Contains(Messages.pz()))
        {
            return Descriptors()[5];
        }

        if (names.Contains(Messages.QA()))
        {
            return Descriptors()[7];
        }

        if (names.Contains(Messages.Qa()))
        {
            return Descriptors()[4];
        }

        if ((names.Contains(Messages.gg()) && names.Contains(Messages.QB())) && names.Find(text => text.Contains(Messages.oy())) is not null)
        {
            return Descriptors()[6];
        }

        if (names.Contains(Messages.Qb()))
        {
            return Descriptors()[10];
        }

        if (names.Contains(Messages.QC()))
        {
            return Descriptors()[11];
        }

        if (names.Contains(Messages.Qc()))
        {
            return Descriptors()[12];
        }

        if (names.Contains(Messages.QD()) || names.Contains(Messages.Qd()))
        {
            return Descriptors()[13];
        }

        if (names.Contains(Messages.QE()) && names.Contains(Messages.Qe()))
        {
            return Descriptors()[13];
        }

        if (names.Contains(Messages.QF()) && names.Contains(Messages.Qf()) && names.Contains(Messages.QG()))
        {
            return Descriptors()[14];
        }

        if (names.Contains(Messages.Qg()))
        {
            return Descriptors()[15];
        }

        // A specific second name picks index 16, any other non-empty list picks 17, and an empty
        // list returns null.
        if (names.Count > 1 && names[1] == Messages.Hs())
        {
            return Descriptors()[16];
        }

        if (names.Count > 0)
        {
            return Descriptors()[17];
        }

        return result;
    }
}
