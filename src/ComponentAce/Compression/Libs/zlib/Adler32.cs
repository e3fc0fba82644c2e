/*
 * Computes the Adler-32 checksum used by zlib. s1 is one plus the sum of the bytes and s2 is the
 * sum of every running s1, both taken modulo BASE, and the result packs s2 into the high 16 bits
 * and s1 into the low 16.
 */
namespace ComponentAce.Compression.Libs.zlib
{
	internal sealed class Adler32
	{
		// largest prime smaller than 65536
		private const int
			BASE = 65521;
		// NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1
		private const int
			NMAX = 5552;

		// Return the adler32 of the bytes buf[index..(index+len-1)]
		// and the previous value, adler.
		internal long adler32(long adler, byte[] buf, int index, int len)
		{
			// A null buffer returns 1, which is the checksum's starting value, whatever adler was
			// passed in.
			if(buf == null) 
				return 1L;

			long s1 = adler & 0xffff;
			long s2 = (adler >> 16) & 0xffff;

			while (len > 0) 
			{
				// At most NMAX bytes are added before the sums are reduced modulo BASE, which
				// keeps them within the bound stated for NMAX.
				int k = len < NMAX ? len : NMAX;
				
				len -= k;

				while (k >= 16) 
				{
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					s1 += (buf[index++] & 0xff); s2 += s1;
					k -= 16;
				}
				if (k != 0) 
				{
					do
					{
						s1 += buf[index++] & 0xff; s2 += s1;
						k--;
					}
					while (k != 0);
				}

				s1 %= BASE;
				s2 %= BASE;
			}
			// Example: starting from adler 1, the single byte 0x61 gives s1 = 98 and s2 = 98, so
			// the result is 0x00620062.
			return (s2 << 16) | s1;
		}
	}
}
