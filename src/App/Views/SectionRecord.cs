/*
 * Base for entry views, adding Placement and Dimensions to the file record.
 */
using App.Errors;
using ApfsFormat;
using FormatReaders;

namespace App.Views {
  public class SectionRecord : TreeWalker.FileRecord {
    public Placement Bounds;
    public Dimensions Dimensions;

    public SectionRecord(VolumeBase volume) : base(volume) {
    }
  }
}
