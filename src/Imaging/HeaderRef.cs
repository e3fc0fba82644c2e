/*
 * Pairs a parsed record header with the position at which it was read.
 */
namespace Imaging {
    public class HeaderRef {
        public readonly App.Headers.RecordHeader2 Header;

        public readonly long Offset;

        public HeaderRef(App.Headers.RecordHeader2 header, long offset) {
            Header = header;
            Offset = offset;
        }
    }
}
