/*
 * An IOException subtype that can be created with or without a message.
 */
using System.IO;

namespace ComponentAce.Compression.Libs.zlib
{
	public class ZStreamException : IOException
	{
		public ZStreamException()
		{
		}
		public ZStreamException(string s) :
			base(s)
		{
		}
	}
}
