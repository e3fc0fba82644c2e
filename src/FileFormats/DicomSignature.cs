/*
 * Detects DICOM-style files by a six-byte marker after a 128-byte preamble, measures their length
 * for recovery and collects short text values as properties. Decode and Recover both call
 * ParseElements, which walks the elements from the start and adds each header and value size to a
 * ref length, so the caller's variable holds the running total. A test on the first block chooses
 * one of two layouts: in the explicit one each element carries a two-character type code, and the
 * implicit one checks group numbers instead. Decode then rewinds and hands the whole stream to
 * DicomReader for the image.
 */
using System.Text;
using App.Errors;
using DmitryBrant.ImageFormats;
using Framework;
using Imaging;
using ViewModels;
using static System.BitConverter;

namespace FileFormats;

public class DicomSignature : FormatHandler
{
    /// <summary>
    /// Two-character type codes whose elements carry a 2-byte length, giving an 8-byte element
    /// header. Six of these codes also appear in longLengthVrs, and that list is checked first, so
    /// those six are always parsed with the long header.
    /// </summary>
    private readonly List<string> shortLengthVrs =
    [
        Messages.Pu(),
        Messages.PV(),
        Messages.Pv(),
        Messages.PW(),
        Messages.Pw(),
        Messages.PX(),
        Messages.Px(),
        Messages.PY(),
        Messages.Py(),
        Messages.PZ(),
        Messages.Pz(),
        Messages.pA(),
        Messages.pa(),
        Messages.pB(),
        Messages.pb(),
        Messages.pC(),
        Messages.pc(),
        Messages.pD(),
        Messages.pd(),
        Messages.pE(),
        Messages.pe(),
        Messages.pF(),
        Messages.pf(),
        Messages.pG(),
        Messages.pg(),
        Messages.pH(),
        Messages.ph(),
    ];

    /// <summary>
    /// Type codes followed by two reserved bytes and a 4-byte length, giving a 12-byte element
    /// header.
    /// </summary>
    private readonly List<string> longLengthVrs =
    [
        Messages.pa(),
        Messages.pb(),
        Messages.pB(),
        Messages.pd(),
        Messages.ph(),
        Messages.pg(),
    ];

    /// <summary>
    /// Group numbers accepted by the implicit-layout loop; other groups pass only if their high
    /// byte matches one of four masked values there.
    /// </summary>
    private readonly List<int> knownGroups =
    [
        8, 16, 18, 24, 32, 34, 40, 49,
        50, 56, 58, 64, 66, 68, 70, 80,
        84, 96, 98, 100, 102, 112, 114, 116,
        136, 256, 1024, 4096, 4112, 8192, 8208, 8224,
        8240, 8256, 8272, 8448, 8464, 8480, 8496, 8704,
        12290, 12292, 12294, 12296, 12298, 12300, 12302, 16384,
        16392, 20478, 20992, 21504, 22016, 65530, 65532, 65534,
    ];

    public DicomSignature()
    {
        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Pictures,
                true,
                Messages.Lf(),
                Messages.pI()
            )
        );
    }

    public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
    {
        FormatDescriptor ans = null;
        // Bytes 128 to 133 must match, so the caller's buffer needs at least 134 bytes; the first
        // 128 bytes are not examined.
        if (
            bytes[128] == 68
            && bytes[129] == 73
            && bytes[130] == 67
            && bytes[131] == 77
            && bytes[132] == 2
            && bytes[133] == 0
        )
        {
            ans = Descriptors()[0];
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
        status = LoadStatus.Image;
        // ParseElements needs ref targets, so length and caption are locals here; their final
        // values are discarded and only the properties it writes are used.
        long length = stream.Length;
        string caption = Messages.aC();
        ParseElements(
            stream,
            ref length,
            properties,
            ref caption
        );
        // ParseElements leaves the position inside the stream, so the image loader must start
        // again from offset 0.
        stream.Seek(0L, SeekOrigin.Begin);
        image = ImageFactory.FromImageData(
            DicomReader.Load(
                stream
            )
        );
    }

    public override void Recover(
        DiskReader reader,
        FileItem item
    )
    {
        using SourceStream stream = new SourceStream(
            reader,
            item.TotalBytes
        );
        // The stream begins at item.TotalBytes on the disk, so positions inside ParseElements are
        // relative to the file start. item.Size is updated in place as each element is counted.
        ParseElements(
            stream,
            ref item.Size,
            new PropertyWriter(),
            ref item.Caption
        );
    }

    private void ParseElements(
        Stream stream,
        ref long length,
        PropertyWriter propertyList,
        ref string caption
    )
    {
        // An empty stream returns before anything is read, leaving length unchanged.
        if (stream.Position >= stream.Length)
        {
            return;
        }

        // These 144 bytes are the 128-byte preamble, the 4-byte marker and the first 12 bytes of
        // the first element. The last four, at offset 140, are read as the size of the block that
        // follows.
        stream.ReadExactly(
            GetBuffer(),
            0,
            128 + 4 + 12
        );

        bool flag = true;
        length = 128 + 4 + 12;
        uint depth = ToUInt32(GetBuffer(), 128 + 4 + 8);
        // Blocks under 32768 bytes are read and searched for a marker string, and finding it
        // selects the implicit layout. Larger blocks are skipped unread and keep the explicit
        // layout. Example: a value of 200 reads 200 bytes and sets length to 144 + 200 = 344.
        if (depth < 32768)
        {
            if (stream.Position >= stream.Length)
            {
                return;
            }

            stream.ReadExactly(
                GetBuffer(),
                0,
                (int)depth
            );

            if (
                Encoding.ASCII.GetString(
                    GetBuffer(),
                    0,
                    (int)depth
                )
                .Contains(Messages.pi())
            )
            {
                flag = false;
            }
        }
        else
        {
            stream.Seek(
                depth,
                SeekOrigin.Current
            );
        }

        length += depth;
        if (flag)
        {
            // Explicit layout: each pass reads a 4-byte tag and a 2-character type code, then a
            // length whose size depends on the code. The loop ends when the stream is exhausted or
            // the code and group are not recognized.
            while (true)
            {
                if (stream.Position >= stream.Length)
                {
                    break;
                }

                stream.ReadExactly(
                    GetBuffer(),
                    0,
                    4
                );

                ushort group = ToUInt16(
                    GetBuffer(),
                    0
                );

                ushort element = ToUInt16(
                    GetBuffer(),
                    2
                );

                if (stream.Position >= stream.Length)
                {
                    break;
                }

                stream.ReadExactly(
                    GetBuffer(),
                    0,
                    2
                );

                string vr = Encoding.ASCII.GetString(
                    GetBuffer(),
                    0,
                    2
                );

                uint valueLength;
                if (longLengthVrs.Contains(vr))
                {
                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(
                        GetBuffer(),
                        0,
                        6
                    );

                    // The 4-byte length follows two reserved bytes, at buffer offset 2. An
                    // all-ones length counts as zero, and odd lengths are rounded up to even. The
                    // 12 counts the tag, code, reserved bytes and length.
                    valueLength = ToUInt32(
                        GetBuffer(),
                        2
                    );
                    if (valueLength == uint.MaxValue)
                    {
                        valueLength = 0u;
                    }

                    if (valueLength % 2u != 0)
                    {
                        valueLength += 1u;
                    }

                    length += 12;
                }
                else if (shortLengthVrs.Contains(vr))
                {
                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(
                        GetBuffer(),
                        0,
                        2
                    );

                    // A 2-byte length follows the code directly, and the 8 counts the tag, code
                    // and length. Example: a length of 7 is padded to 8, so the element adds 8 + 8
                    // = 16 to length.
                    valueLength = ToUInt16(
                        GetBuffer(),
                        0
                    );

                    if (valueLength % 2u != 0)
                    {
                        valueLength += 1u;
                    }

                    length += 8;
                }
                else
                {
                    // An unknown code is accepted only for group 65534 with one of three element
                    // numbers; any other group ends the walk.
                    if (group != 65534)
                    {
                        break;
                    }

                    if (element != 57344 && element != 57357 && element != 57565)
                    {
                        return;
                    }

                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    // The two bytes already read as a code stay at buffer offsets 0 and 1. Reading
                    // two more at offset 2 rebuilds the 4-byte length that follows the tag, giving
                    // an 8-byte header.
                    stream.ReadExactly(
                        GetBuffer(),
                        2,
                        2
                    );

                    valueLength = ToUInt32(
                        GetBuffer(),
                        0
                    );

                    if (valueLength == uint.MaxValue)
                    {
                        valueLength = 0u;
                    }

                    if (valueLength % 2u != 0)
                    {
                        valueLength += 1u;
                    }

                    length += 8;
                }

                // Values under 512 bytes are read so that known codes can be recorded as trimmed
                // ASCII; larger ones are skipped by seeking. Either way the value size is added to
                // length.
                if (valueLength != 0)
                {
                    if (valueLength < 512u)
                    {
                        if (stream.Position >= stream.Length)
                        {
                            break;
                        }

                        stream.ReadExactly(
                            GetBuffer(),
                            0,
                            (int)valueLength
                        );

                        string text = EndianConverter.Ascii
                            .GetString(
                                GetBuffer(),
                                0,
                                (int)valueLength
                            )
                            .Trim();

                        // Each listed code maps to its own property label. Other codes are read
                        // but not recorded, and a null propertyList records nothing.
                        if (vr == Messages.PV())
                        {
                            propertyList?.Add(
                                Messages.pJ(),
                                text
                            );
                        }
                        else if (vr == Messages.PW())
                        {
                            propertyList?.Add(
                                Messages.pj(),
                                text
                            );
                        }
                        else if (vr == Messages.Pw())
                        {
                            propertyList?.Add(
                                Messages.pK(),
                                text
                            );
                        }
                        else if (vr == Messages.Px())
                        {
                            propertyList?.Add(
                                Messages.pk(),
                                text
                            );
                        }
                        else if (vr == Messages.Pz())
                        {
                            propertyList?.Add(
                                Messages.pL(),
                                text
                            );
                        }
                        else if (vr == Messages.pA())
                        {
                            propertyList?.Add(
                                Messages.pl(),
                                text
                            );
                        }
                        else if (vr == Messages.pC())
                        {
                            propertyList?.Add(
                                Messages.pM(),
                                text
                            );
                        }
                        else if (vr == Messages.pc())
                        {
                            propertyList?.Add(
                                Messages.pm(),
                                text
                            );
                        }
                        else if (vr == Messages.pe())
                        {
                            propertyList?.Add(
                                Messages.pN(),
                                text
                            );
                        }
                        else if (vr == Messages.pF())
                        {
                            propertyList?.Add(
                                Messages.pn(),
                                text
                            );
                        }
                        else if (vr == Messages.ph())
                        {
                            propertyList?.Add(
                                Messages.pO(),
                                text
                            );
                        }
                    }
                    else
                    {
                        stream.Seek(
                            valueLength,
                            SeekOrigin.Current
                        );
                    }

                    length += valueLength;
                }
            }
        }
        else
        {
            // Implicit layout: each 8-byte header holds a 2-byte group, a 2-byte element that is
            // ignored and a 4-byte length. Values are skipped, never read.
            while (true)
            {
                if (stream.Position >= stream.Length)
                {
                    break;
                }

                stream.ReadExactly(
                    GetBuffer(),
                    0,
                    8
                );

                ushort group = ToUInt16(
                    GetBuffer(),
                    0
                );

                uint valueLength = ToUInt32(
                    GetBuffer(),
                    4
                );

                // The group must be in knownGroups or have a high byte (mask 65280) of 0x7F, 0x60,
                // 0x50 or 0x70; anything else ends the walk.
                if (
                    !knownGroups.Contains(group)
                    && (group & 65280) != 32512
                    && (group & 65280) != 24576
                    && (group & 65280) != 20480
                    && (group & 65280) != 28672
                )
                {
                    break;
                }

                // All-ones lengths count as zero, and lengths over 16 MiB end the walk before
                // being added. Odd lengths are not padded here. Example: a 100-byte value adds 8 +
                // 100 = 108.
                if (valueLength == uint.MaxValue)
                {
                    valueLength = 0u;
                }

                if (valueLength > 16777216)
                {
                    break;
                }

                length += 8;
                if (valueLength != 0)
                {
                    stream.Seek(
                        valueLength,
                        SeekOrigin.Current
                    );

                    length += valueLength;
                }
            }
        }
    }
}
