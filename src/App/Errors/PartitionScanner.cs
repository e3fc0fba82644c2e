/*
 * Reads the start of a disk through a DiskReader for two purposes: testing for a fixed two-byte
 * signature at offset 512 or 1024, and walking 64 consecutive 512-byte sector records to collect
 * the volumes they point to. For each valid record, the volumes detected at its start sector are
 * added, and an HFS partition with a positive embedded offset also adds an HFS+ volume opened at
 * that offset. Errors are logged and skipped per record, so one bad record does not end the scan.
 */
using System;
using System.Collections.Generic;
using Framework;
using Imaging;
using ViewModels;

namespace App.Errors;

public class PartitionScanner
{
    public static bool HasExecutableSignature(DiskReader aa)
    {
        // 1536 bytes is enough to reach both byte pairs tested below, at indexes 512–513 and
        // 1024–1025.
        byte[] ab = new byte[1536];
        aa.Seek(0L);
        aa.Read(ab, 0, ab.Length);

        return (ab[512] == 0x50 && ab[513] == 0x4D) || (ab[1024] == 0x50 && ab[1025] == 0x4D);
    }

    public static List<VolumeBase> ReadScanRecords(DiskReader aa)
    {
        byte[] ab = new byte[512];
        List<VolumeBase> ac = new List<VolumeBase>();

        // The records are read from sectors 0 to 63, which covers bytes 0 through 32767.
        for (int ad = 0; ad < 64; ad++)
        {
            try
            {
                aa.Seek(ad * 512);
                aa.Read(ab, 0, 512);
                SectorHeader ae = new SectorHeader(ab, 0);
                if (!ae.IsValid) continue;

                // Multiplying by 512L keeps the byte offset in long arithmetic, so a large
                // StartSector does not overflow int.
                var af = VolumeBase.Detect(aa, ae.StartSector * 512L, false);
                foreach (var ag in af)
                {
                    ac.Add(ag);
                    if (ag is HfsPartition dy)
                    {
                        long ah = dy.GetEmbeddedOffset();
                        if (ah > 0)
                        {
                            // This try is nested so that a failed HFS+ open only loses the inner
                            // volume; the outer partition has already been added.
                            try
                            {
                                // The embedded offset is relative to the partition start:
                                // StartSector 64 and offset 4096 give 32768 + 4096 = 36864.
                                HfsPlusVolume ai = new HfsPlusVolume(aa, ae.StartSector * 512L + ah);
                                ac.Add(ai);
                            }
                            catch (Exception aj)
                            {
                                EndianConverter.Log($"{Messages.HfsPlusVolumeErrorLogPrefix()}{aj.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ak)
            {
                EndianConverter.Log($"{Messages.PartitionMapErrorLogPrefix()}{ak.Message}");
            }
        }

        return ac;
    }
}
