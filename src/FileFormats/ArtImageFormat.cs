/*
 * Adds a picture format to the scanning framework and hands all of its parsing to ArtReader.
 * Identify accepts a block only when ArtReader validates its header. Decode reads the header to
 * fill size properties, then rewinds to load the pixels. Recover reads the same header to set the
 * recovered file's length and record its dimensions.
 */
using System.IO;
using ViewModels;
using System.Drawing;
using Imaging;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using r = Framework.Messages;

namespace FileFormats
{
    public class ArtImageFormat : FormatHandler
    {
        public ArtImageFormat()
            : base()
        {
            // This is the only descriptor registered, so Identify returns the entry at index 0.
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true,
                r.PicturesGroup(), r.ArtName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            if (!ArtReader.IsValidHeader(bytes))
                return null;
            return this.Descriptors()[0];
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            image = null;
            parseResult = LoadStatus.Image;

            stream.Seek(0, SeekOrigin.Begin);
            ArtReader.ArtInfo info = ArtReader.ReadInfo(stream);
            // Properties are listed only when the header reports image data. The load below runs
            // either way.
            if (info.HasImage)
            {
                propertyList?.Add(Localizer.Translate(r.WidthLabel()), info.Width.ToString());
                propertyList?.Add(Localizer.Translate(r.HeightLabel()), info.Height.ToString());
                propertyList?.Add(Localizer.Translate(r.BitsPerPixelLabel()), info.BitsPerPixel.ToString());
                propertyList?.Add(Localizer.Translate(r.ChannelsLabel()), info.Components.ToString());
            }

            // ReadInfo has consumed header bytes, so Load needs the stream rewound to offset 0.
            stream.Seek(0, SeekOrigin.Begin);
            image = ImageFactory.FromImageData(ArtReader.Load(stream));
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            using (SourceStream source = new SourceStream(stream, exactFile.TotalBytes))
            {
                // SourceStream presents the data from the file's start at TotalBytes, and the
                // header's FileSize becomes the recovered length.
                ArtReader.ArtInfo info = ArtReader.ReadInfo(source);
                exactFile.Size = info.FileSize;
                exactFile.SortOrder2 = info.Width;
                exactFile.IconIndex = info.Height;
            }
        }
    }
}
