/*
 * Holds reader settings as plain fields; Label starts as Messages.DefaultText(), Policy as
 * Mode.Maximum, Limit as -1, everything else zero or false.
 */
using App.Errors;
using ApfsFormat;
using ViewModels;
using Framework;

namespace App.Views {
  public class ReaderOptions : FolderItem {
    public string        Label       = Messages.DefaultText();
    public Mode          Policy      = Mode.Maximum;
    public bool          Strict;
    public bool          Trace;
    public byte          Format;
    public bool          Verbose;
    public bool          Compressed;
    public bool          Cached;
    public long          Offset;
    public long          Limit = -1;

    public ReaderOptions(VolumeBase volume) : base(volume) {
    }
  }
}
