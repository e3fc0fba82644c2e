/*
 * Decodes a fixed-size name table into record/name pairs. The table is a validity bitmap, then
 * padding, then an array of 11-byte NameRecord entries, then an array of 8-byte name slots; a name
 * longer than eight bytes spans consecutive slots.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Headers
{
    public static class NameTableReader
    {
        public static List<ValueTuple<NameRecord, string>> ReadNames(byte[] data, int offset, int length)
        {
            // Each entry costs one bitmap bit, 11 record bytes and 8 name bytes, 153 bits in all.
            // A 3840-byte table therefore holds 30720 / 153 = 200 entries, with a 25-byte bitmap
            // and 3840 - (3800 + 25) = 15 bytes of padding.
            int count = length * 8 / 153;
            int bitmapSize = (count + 7) / 8;
            int padding = length - (19 * count + bitmapSize);
            int recordStart = offset + bitmapSize + padding;
            int nameStart = recordStart + 11 * count;
            List<ValueTuple<NameRecord, string>> list = new List<ValueTuple<NameRecord, string>>();
            int i = 0;
            while (i < count)
            {
                if ((data[offset + i / 8] & 1 << i % 8) == 0)
                {
                    i++;
                    continue;
                }
                NameRecord item = NameRecord.Parse(data, recordStart + i * 11);
                // The slot count is the name length rounded up to eight bytes: a 20-byte name
                // takes 3 slots. The loop then skips the two continuation slots so they are not
                // read as entries.
                int slots = ((int)(item.Length + 8) - 1) / 8;
                // An empty name, or one running past the last slot, is skipped one entry at a
                // time.
                if (item.Length == 0 || i + slots > count)
                {
                    i++;
                    continue;
                }
                list.Add(new ValueTuple<NameRecord, string>(item, Encoding.UTF8.GetString(data, nameStart + i * 8, (int)item.Length)));
                i += slots;
            }
            return list;
        }
    }
}
