/*
 * Holds one parsed entry as a name plus text tokens. The first token acts as a tag that decides
 * whether geometry numbers can be read from tokens two to four.
 */
using System;
using System.Globalization;
using System.Text;
using Messages = Framework.Messages;

namespace Imaging;

public class FileEntry
{
	public int Start;
	public int Length;
	public int Sector;
	public int EndSector;
	public int Origin;
	public bool HasSlice;
	public bool IsLogical;
	public string Name = Messages.EmptyText();
	public string[] Tokens = Array.Empty<string>();
	public int ParentIndex = -1;

	public static readonly Encoding TextEncoding = Encoding.Latin1;

	/// <summary>
	/// Index 0 is the name and index n is token n-1, so GetField(2) reads Tokens[1]. Indexes past
	/// the last token give empty text.
	/// </summary>
	public string GetField(int index)
	{
		if (index == 0) return Name;
		return index > Tokens.Length ? Messages.EmptyText() : Tokens[index - 1];
	}

	public string GetTag() => Tokens.Length == 0 ? Messages.EmptyText() : Tokens[0];

	public long GetTextLength()
	{
		// Counts one character per separator between tokens: ["ab","c"] gives 1 + 3 = 4.
		long length = Math.Max(Tokens.Length - 1, 0);
		foreach (var token in Tokens) length += token.Length;
		return length;
	}

	public byte[] GetBytes() => TextEncoding.GetBytes(string.Join(Messages.FieldSeparator(), Tokens));

	private static bool IsExtendedTag(string tag)
	{
		// Accepts a D followed only by C, X or Y, such as D or DCX.
		if (tag.Length == 0 || tag[0] != 'D') return false;
		for (int i = 1; i < tag.Length; i++)
			if (tag[i] != 'C' && tag[i] != 'X' && tag[i] != 'Y') return false;
		return true;
	}

	private static bool TryParseNumber(string text, out int value)
		=> int.TryParse(text.Trim(), NumberStyles.Integer,
			CultureInfo.InvariantCulture, out value);

	public bool TryGetExtendedGeometry(out int cylinders, out int heads, out int sectors)
	{
		cylinders = heads = sectors = 0;
		if (!IsExtendedTag(GetTag())) return false;
		if (!TryParseNumber(GetField(2), out cylinders) || !TryParseNumber(GetField(3), out heads)) return false;
		// A missing, unparsable or non-positive sectors field falls back to 1 and does not fail
		// the call.
		if (!TryParseNumber(GetField(4), out sectors) || sectors < 1) sectors = 1;
		return cylinders > 0 && heads > 0;
	}

	public bool TryGetGeometry(out int cylinders, out int heads)
	{
		cylinders = heads = 0;
		if (GetTag() != Messages.PlainLabelTag() && GetTag() != Messages.CompoundLabelTag()) return false;
		return TryParseNumber(GetField(2), out cylinders) && TryParseNumber(GetField(3), out heads) && cylinders > 0 && heads > 0;
	}

	public static int Hash(string text, int modulus)
	{
		if (modulus <= 0) return 0;
		uint r = 0;
		// The addition binds before the mask, so each step keeps 31 bits, and each char is cut to
		// its low byte. For "AB" the value goes 65, then 716, and 716 % 7 = 2.
		foreach (var c in text) r = r * 10 + (byte)c & int.MaxValue;
		return (int)(r % (uint)modulus);
	}
}
