namespace App.Errors
{
	/// <summary>
	/// How the bytes of a raw pixel array are laid out. Every layout has 4 bytes a pixel in the
	/// order blue, green, red, fourth byte; rows run top down with no padding.
	/// </summary>
	public enum PixelFormat
	{
		/// <summary>The fourth byte is not alpha: the pixels of a Windows media decoder
		/// (MediaInterop.DecodeByExtension), shown opaque.</summary>
		K,
		/// <summary>The fourth byte is alpha and the colours are premultiplied by it: the pixels
		/// of an ImageData.</summary>
		k,
		/// <summary>The fourth byte is alpha and the colours are not premultiplied: a 32-bit GDI
		/// bitmap that has alpha.</summary>
		i,
		/// <summary>The fourth byte is unused: a 32-bit GDI bitmap without alpha, shown
		/// opaque.</summary>
		a
	}
}
