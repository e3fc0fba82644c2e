/*
 * Copies a parsed record header's fields into a folder-item view model through LoadFrom. Limit and
 * Ordinal start at -1, and LoadFrom replaces Ordinal.
 */
namespace App.Views {
    public class FileEntry : ViewModels.FolderItem {
        public long StartOffset;

        public long EndOffset;

        public bool IsCompressed;

        public long Length;

        public byte Kind3;

        public byte Category;

        public long Reference;

        public int Index;

        public bool IsVisible;

        public long Limit = -1;

        public int Ordinal = -1;

        public App.Headers.ImageHeader Record;

        public bool IsMarked;

        public System.Collections.Generic.List<Imaging.Extent2> Links;

        public bool IsEnabled = true;

        public FileEntry(App.Errors.VolumeBase volume) : base(volume) {
        }

        public void LoadFrom(App.Headers.RecordHeader2 record) {
            StartOffset = record.BaseAddress2;
            Kind3 = record.Mode;
            Category = record.RecordFlags;
            IsCompressed = record.IsPacked();
            // Packed records, with Mode bit 0x10 set, report size 0 instead of Rva2. The three
            // timestamps come from Rva4, Rva1 and Rva3 read as seconds counts.
            Size = record.IsPacked() ? 0 : record.Rva2;
            Reference = record.Extra;
            Index = record.Kind2;
            Ordinal = record.Ordinal2;
            CreatedOn = (App.Headers.UnixTime.FromSeconds(record.Rva4));
            ModifiedOn = (App.Headers.UnixTime.FromSeconds(record.Rva1));
            AccessedOn = (App.Headers.UnixTime.FromSeconds(record.Rva3));
        }
    }
}
