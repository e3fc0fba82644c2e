/*
 * A TextBox that turns on double-buffered painting in its constructor.
 */
using System.Windows.Forms;

namespace DiskDigger
{
	class TextBoxDblBuf : TextBox
	{
		public TextBoxDblBuf()
		{ 
			this.SetStyle(ControlStyles.DoubleBuffer, true);
		}
	}
}
