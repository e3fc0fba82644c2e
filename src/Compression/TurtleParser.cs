/*
 * Parses Turtle-style RDF text into a flat list of subject, predicate and object triples. Parse
 * builds a parser over the whole string and runs ParseDocument, which parses one statement at a
 * time with a single cursor, position, shared by every helper. Prefix and base directives update
 * prefixes and baseIri, which later IRIs are resolved against. A malformed construct throws
 * ParseException; ParseDocument catches it, skips to the next statement end and continues, so a
 * bad statement loses only its remaining triples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Framework;

namespace Compression
{
	public sealed class TurtleParser
	{
		private readonly string text;
		private int position;
		/// <summary>
		/// Numbers the generated blank-node labels, so each bracketed node gets a distinct subject.
		/// </summary>
		private int blankNodeCounter;
		/// <summary>
		/// Current nesting of brackets and parentheses, capped at 64 by EnterNesting.
		/// </summary>
		private int depth;
		private readonly Dictionary<string, string> prefixes = new Dictionary<string, string>();
		private string baseIri = Messages.aC();
		private readonly List<TurtleTriple> triples = new List<TurtleTriple>();

		/// <summary>
		/// An object value made of its text, whether it is a literal, and a tag set by ParseObject.
		/// Equality and hashing compare all three fields.
		/// </summary>
		public readonly struct TurtleTerm : IEquatable<TurtleTerm>
		{
			private readonly string value;
			private readonly bool isLiteral;
			private readonly string tag;

			public TurtleTerm(string value, bool isLiteral, string tag = "")
			{
				this.value = value;
				this.isLiteral = isLiteral;
				this.tag = tag;
			}

			public string GetValue() => value;

			public bool IsLiteral() => isLiteral;

			public string GetTag() => tag;

			public override string ToString() => this.GetValue();

			public static bool operator !=(TurtleTerm left, TurtleTerm right)
			{
				return !(left == right);
			}

			public static bool operator ==(TurtleTerm left, TurtleTerm right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				// Use built-in string/bool hash; combine deterministically.
				return (EqualityComparer<string>.Default.GetHashCode(value) * -1521134295
					 + EqualityComparer<bool>.Default.GetHashCode(isLiteral)) * -1521134295
					 + EqualityComparer<string>.Default.GetHashCode(tag);
			}

			public override bool Equals(object? obj)
			{
				return obj is TurtleTerm && Equals((TurtleTerm)obj);
			}

			public bool Equals(TurtleTerm other)
			{
				return EqualityComparer<string>.Default.Equals(value, other.value) &&
					   EqualityComparer<bool>.Default.Equals(isLiteral, other.isLiteral) &&
					   EqualityComparer<string>.Default.Equals(tag, other.tag);
			}
		}

		public readonly struct TurtleTriple : IEquatable<TurtleTriple>
		{
			private readonly string subject;
			private readonly string predicate;
			private readonly TurtleTerm @object;

			public TurtleTriple(string subject, string predicate, TurtleTerm @object)
			{
				this.subject = subject;
				this.predicate = predicate;
				this.@object = @object;
			}

			public string GetSubject() => subject;

			public string GetPredicate() => predicate;

			public TurtleTerm GetObject() => @object;

			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append(Messages.afs());
				stringBuilder.Append(Messages.nh());
				// AppendMembers returns true, so a space always comes before the closing brace.
				if (this.AppendMembers(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool AppendMembers(StringBuilder stringBuilder)
			{
				stringBuilder.Append(Messages.afT());
				stringBuilder.Append(this.GetSubject());
				stringBuilder.Append(Messages.aft());
				stringBuilder.Append(this.GetPredicate());
				stringBuilder.Append(Messages.afU());
				stringBuilder.Append(this.GetObject().ToString());
				return true;
			}

			public static bool operator !=(TurtleTriple left, TurtleTriple right)
			{
				return !(left == right);
			}

			public static bool operator ==(TurtleTriple left, TurtleTriple right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				return (EqualityComparer<string>.Default.GetHashCode(subject) * -1521134295
					+ EqualityComparer<string>.Default.GetHashCode(predicate)) * -1521134295
					+ EqualityComparer<TurtleTerm>.Default.GetHashCode(@object);
			}

			public override bool Equals(object? obj)
			{
				return obj is TurtleTriple && Equals((TurtleTriple)obj);
			}

			public bool Equals(TurtleTriple other)
			{
				return EqualityComparer<string>.Default.Equals(subject, other.subject) &&
					   EqualityComparer<string>.Default.Equals(predicate, other.predicate) &&
					   EqualityComparer<TurtleTerm>.Default.Equals(@object, other.@object);
			}
		}

		private sealed class ParseException : Exception
		{
		}

		/// <summary>
		/// Returns the parser's own list. It holds triples from every statement, including any
		/// added before a failed statement threw.
		/// </summary>
		public static List<TurtleTriple> Parse(string str)
		{
			TurtleParser parser = new TurtleParser(str);
			parser.ParseDocument();
			return parser.triples;
		}

		/// <summary>
		/// Takes the text after the last '#', else after the last '/', else the whole IRI. For
		/// example, a/b#c gives c.
		/// </summary>
		public static string GetLocalName(string iri)
		{
			int num = iri.LastIndexOf('#');
			if (num < 0)
			{
				num = iri.LastIndexOf('/');
			}
			if (num < 0)
			{
				return iri;
			}
			return iri.Substring(num + 1);
		}

		private TurtleParser(string text)
		{
			this.text = text;
		}

		private void ParseDocument()
		{
			while (true)
			{
				SkipWhitespace();
				if (position >= text.Length)
				{
					break;
				}
				int start = position;
				try
				{
					this.ParseStatement();
				}
				catch (ParseException)
				{
					// Advancing at least one character guarantees progress when a statement fails
					// at its first character.
					position = Math.Max(position, start + 1);
					this.SkipToStatementEnd();
				}
			}
		}

		private void ParseStatement()
		{
			// The first keyword form of each directive is matched case-sensitively and must end
			// with '.'. The second form is matched case-insensitively and takes no '.'. The prefix
			// name is the trimmed text before the next ':'.
			bool isDirective = this.TryMatchKeyword(Messages.Ke(), false);
			if (isDirective || this.TryMatchKeyword(Messages.KF(), true))
			{
				this.SkipWhitespace();
				int indexValue = text.IndexOf(':', position);
				if (indexValue < 0)
				{
					throw new ParseException();
				}
				string prefix = text.Substring(position, indexValue - position).Trim();
				position = indexValue + 1;
				this.SkipWhitespace();
				prefixes[prefix] = this.ParseIriRef();
				if (isDirective)
				{
					this.Expect('.');
				}
				return;
			}
			isDirective = this.TryMatchKeyword(Messages.Kf(), false);
			if (isDirective || this.TryMatchKeyword(Messages.KG(), true))
			{
				this.SkipWhitespace();
				baseIri = this.ParseIriRef();
				if (isDirective)
				{
					this.Expect('.');
				}
				return;
			}
			SkipWhitespace();
			string subject;
			// A bracketed blank node may stand alone as a statement. Otherwise its generated label
			// is the subject of the following predicate list.
			if (Peek() == '[')
			{
				subject = this.ParseBlankNodePropertyList();
				SkipWhitespace();
				if (Peek() == '.')
				{
					position++;
					return;
				}
			}
			else
			{
				subject = this.ParseIri();
			}
			this.ParsePredicateObjectList(subject, '.');
			Expect('.');
		}

		/// <summary>
		/// Reads predicate groups separated by ';', each with objects separated by ','. Extra or
		/// trailing ';' are skipped. The terminator is left unconsumed for the caller to Expect,
		/// and any other stop character throws.
		/// </summary>
		private void ParsePredicateObjectList(string subject, char terminator)
		{
			char num;
			while (true)
			{
				SkipWhitespace();
				num = Peek();
				if (num == terminator)
				{
					break;
				}
				if (num == ';')
				{
					position++;
				}
				else
				{
					string predicate;
					// A lone 'a' followed by whitespace, '<', '[' or '"' is the shorthand
					// predicate Messages.Kg(). Otherwise 'a' starts a prefixed name.
					if (num == 'a' && position + 1 < text.Length && (char.IsWhiteSpace(text[position + 1]) || text[position + 1] == '<' || text[position + 1] == '[' || text[position + 1] == '"'))
					{
						position++;
						predicate = Messages.Kg();
					}
					else
					{
						predicate = this.ParseIri();
					}
					while (true)
					{
						SkipWhitespace();
						// A collection yields null and adds no triple, although its members are
						// still parsed.
						TurtleTerm? @object = this.ParseObject();
						if (@object.HasValue)
						{
							triples.Add(new TurtleTriple(subject, predicate, @object.Value));
						}
						SkipWhitespace();
						if (Peek() != ',')
						{
							break;
						}
						position++;
					}
					SkipWhitespace();
					num = Peek();
					if (num != ';')
					{
						break;
					}
					position++;
				}
			}
			if (num == terminator)
			{
				return;
			}
			throw new ParseException();
		}

		private TurtleTerm? ParseObject()
		{
			char c = Peek();
			string value;
			if (c == '"' || c == '\'')
			{
				value = ParseString();
				// Language tags are consumed but dropped, so the literal gets the same tag as an
				// untagged one.
				if (Peek() == '@')
				{
					position++;
					while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '-'))
					{
						position++;
					}
					return new TurtleTerm(value, true, Messages.aC());
				}
				if (position + 1 < text.Length && text[position] == '^' && text[position + 1] == '^')
				{
					position += 2;
					return new TurtleTerm(value, true, this.ParseIri());
				}
				return new TurtleTerm(value, true, Messages.aC());
			}

			if (c == '[')
			{
				return new TurtleTerm(this.ParseBlankNodePropertyList(), false, Messages.aC());
			}

			if (c == '(')
			{
				this.ParseCollection();
				return null;
			}

			// A number takes digits, dots, exponents and signs that follow e or E. Trailing dots
			// are given back, so in "42." the '.' ends the statement. The type depends on content:
			// 1.5e3 gets KI, 1.5 gets Kh and 42 gets KH, each prefixed by Ki.
			if (char.IsDigit(c) || ((c == '+' || c == '-' || c == '.') && position + 1 < text.Length && char.IsDigit(text[position + 1])))
			{
				int num = position++;
				while (position < text.Length)
				{
					if (char.IsDigit(text[position]) || text[position] == '.' || text[position] == 'e' || text[position] == 'E' || ((text[position] == '+' || text[position] == '-') && (text[position - 1] == 'e' || text[position - 1] == 'E')))
					{
						position++;
						continue;
					}
					break;
				}
				while (position > num + 1 && text[position - 1] == '.')
				{
					position--;
				}
				string str = text.Substring(num, position - num);
				string type = str.Contains('e') || str.Contains('E') ? Messages.KI() : str.Contains('.') ? Messages.Kh() : Messages.KH();
				return new TurtleTerm(str, true, Messages.Ki() + type);
			}
			// These two keywords become literals tagged Messages.Kj(). TryMatchKeyword rejects
			// them when a name character follows.
			if (this.TryMatchKeyword(Messages.KJ(), false))
			{
				return new TurtleTerm(Messages.KJ(), true, Messages.Kj());
			}
			if (this.TryMatchKeyword(Messages.KK(), false))
			{
				return new TurtleTerm(Messages.KK(), true, Messages.Kj());
			}
			return new TurtleTerm(this.ParseIri(), false, Messages.aC());
		}

		/// <summary>
		/// Each call builds a fresh label from Messages.Kk() and the counter. It parses the
		/// bracket's predicates with that label as subject, then returns the label for use as a
		/// subject or object.
		/// </summary>
		private string ParseBlankNodePropertyList()
		{
			this.Expect('[');
			this.EnterNesting();
			try
			{
				string text = Messages.Kk();
				int num = blankNodeCounter + 1;
				blankNodeCounter = num;
				string text2 = text + num.ToString(CultureInfo.InvariantCulture);
				this.ParsePredicateObjectList(text2, ']');
				this.Expect(']');
				return text2;
			}
			finally
			{
				depth--;
			}
		}

		private void ParseCollection()
		{
			this.Expect('(');
			// EnterNesting runs before the try, so the finally never decrements a level that was
			// refused.
			this.EnterNesting();
			try
			{
				while (true)
				{
					SkipWhitespace();
					if (Peek() == ')')
					{
						break;
					}
					if (position >= text.Length)
					{
						throw new ParseException();
					}
					this.ParseObject();
				}
				position++;
			}
			finally
			{
				depth--;
			}
		}

		private void EnterNesting()
		{
			if (depth >= 64)
			{
				throw new ParseException();
			}
			depth++;
		}

		/// <summary>
		/// Accepts a bracketed IRI, a blank-node label returned verbatim with its _: prefix, or
		/// prefix:local expanded through prefixes. A missing colon restores position before
		/// throwing, and an undeclared prefix throws.
		/// </summary>
		private string ParseIri()
		{
			SkipWhitespace();
			char c = Peek();
			if (c == '<')
			{
				return this.ParseIriRef();
			}
			if (c == '_' && position + 1 < text.Length && text[position + 1] == ':')
			{
				int labelStart = position;
				position += 2;
				ReadLocalName();
				return text.Substring(labelStart, position - labelStart);
			}
			int start = position;
			while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_' || text[position] == '-' || text[position] == '.'))
			{
				position++;
			}
			if (position >= text.Length || text[position] != ':')
			{
				position = start;
				throw new ParseException();
			}
			string prefix = text.Substring(start, position - start);
			position++;
			string localName = ReadLocalName();
			if (!prefixes.TryGetValue(prefix, out string? namespaceIri))
			{
				throw new ParseException();
			}
			return namespaceIri + localName;
		}

		/// <summary>
		/// A backslash escape appends the next character as it is, and non-ASCII characters are
		/// always accepted. Trailing dots are removed and position moves back, so in ex:foo. the
		/// name is foo and the '.' ends the statement.
		/// </summary>
		private string ReadLocalName()
		{
			StringBuilder sb = new StringBuilder();
			while (position < text.Length)
			{
				char c = text[position];
				if (c == '\\' && position + 1 < text.Length)
				{
					sb.Append(text[position + 1]);
					position += 2;
				}
				else
				{
					if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != ':' && c != '%' && c <= '\u007f')
					{
						break;
					}
					sb.Append(c);
					position++;
				}
			}
			while (sb.Length > 0 && sb[sb.Length - 1] == '.')
			{
				sb.Length--;
				position--;
			}
			return sb.ToString();
		}

		private string ParseIriRef()
		{
			this.Expect('<');
			int num = text.IndexOf('>', position);
			if (num < 0)
			{
				throw new ParseException();
			}
			string iri = UnescapeIri(text.Substring(position, num - position));
			position = num + 1;
			// An IRI without ':' is treated as relative and is prefixed with baseIri when that is
			// non-empty.
			if (baseIri.Length > 0 && !iri.Contains(':'))
			{
				iri = baseIri + iri;
			}
			return iri;
		}

		/// <summary>
		/// Handles ' and " strings and their tripled long forms. Short strings throw on CR or LF,
		/// and unterminated strings throw at end of text. In a long string, a lone quote character
		/// is kept as content.
		/// </summary>
		private string ParseString()
		{
			char c = text[position];
			bool isLongString = position + 2 < text.Length && text[position + 1] == c && text[position + 2] == c;
			position += (isLongString ? 3 : 1);
			StringBuilder value = new StringBuilder();
			while (true)
			{
				if (position >= text.Length)
				{
					throw new ParseException();
				}
				char value2 = text[position];
				if (value2 == '\\' && position + 1 < text.Length)
				{
					position++;
					value.Append(ParseEscape());
					continue;
				}
				if (value2 == c)
				{
					if (!isLongString)
					{
						position++;
						break;
					}
					if (position + 2 < text.Length && text[position + 1] == c && text[position + 2] == c)
					{
						position += 3;
						break;
					}
				}
				if (!isLongString && (value2 == '\n' || value2 == '\r'))
				{
					throw new ParseException();
				}
				value.Append(value2);
				position++;
			}
			return value.ToString();
		}

		private string ParseEscape()
		{
			char result = text[position++];
			switch (result)
			{
			case 't':
				return Messages.ba();
			case 'b':
				return Messages.KL();
			case 'n':
				return Messages.FA();
			case 'r':
				return Messages.ez();
			case 'f':
				return Messages.Kl();
			case 'U':
			case 'u':
				{
					int num = ((result == 'u') ? 4 : 8);
					int num2;
					if (position + num <= text.Length && int.TryParse(text.AsSpan(position, num), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out num2))
					{
						if (num2 >= 0 && num2 <= 1114111 && (num2 < 55296 || num2 > 57343))	// exclude invalid values and UTF-16-surrogates
						{
							position += num;
							return char.ConvertFromUtf32(num2);
						}
					}
					// Bad or out-of-range hex keeps only the letter and leaves the digits to be
					// read as ordinary text.
					return result.ToString();
				}
			default:
				return result.ToString();
			}
		}

		private static string UnescapeIri(string str)
		{
			if (!str.Contains('\\'))
			{
				return str;
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '\\' && i + 1 < str.Length)
				{
					if (str[i + 1] == 'u' || str[i + 1] == 'U')
					{
						int num = ((str[i + 1] == 'u') ? 4 : 8);
						if (i + 2 + num <= str.Length && int.TryParse(str.AsSpan(i + 2, num), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result) && result >= 0 && result <= 1114111 && (result < 55296 || result > 57343))
						{
							stringBuilder.Append(char.ConvertFromUtf32(result));
							i += 1 + num;
							continue;
						}
					}
				}
				stringBuilder.Append(str[i]);
			}
			return stringBuilder.ToString();
		}

		private char Peek()
		{
			if (position >= text.Length)
			{
				return '\0';
			}
			return text[position];
		}

		private void Expect(char expected)
		{
			SkipWhitespace();
			if (Peek() != expected)
			{
				throw new ParseException();
			}
			position++;
		}

		private bool TryMatchKeyword(string keyword, bool ignoreCase = false)
		{
			if (string.Compare(text, position, keyword, 0, keyword.Length, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) != 0)
			{
				return false;
			}
			int num = position + keyword.Length;
			// Rejects a keyword that is only the start of a longer name, so a prefix beginning
			// with a keyword is still read as a name.
			if (num < text.Length && (char.IsLetterOrDigit(text[num]) || text[num] == ':' || text[num] == '_'))
			{
				return false;
			}
			position = num;
			return true;
		}

		private void SkipWhitespace()
		{
			while (position < text.Length)
			{
				char c = text[position];
				if (c == '#')
				{
					while (position < text.Length && text[position] != '\n' && text[position] != '\r')
					{
						position++;
					}
				}
				else
				{
					// The byte order mark counts as whitespace, so a leading BOM is skipped.
					if (!char.IsWhiteSpace(c) && c != '\uFEFF')
					{
						break;
					}
					position++;
				}
			}
		}

		/// <summary>
		/// Consumes text up to and including a '.' that is not followed by a letter or digit. It
		/// jumps over IRIs and strings so that dots inside them do not end the statement, and an
		/// unterminated string advances by one character.
		/// </summary>
		private void SkipToStatementEnd()
		{
			while (position < text.Length)
			{
				char c = text[position];
				if (c == '<')
				{
					int num = text.IndexOf('>', position);
					position = ((num < 0) ? text.Length : (num + 1));
				}
				else if (c == '"' || c == '\'')
				{
					try
					{
						this.ParseString();
					}
					catch (ParseException)
					{
						position++;
					}
				}
				else if (c == '#')
				{
					this.SkipWhitespace();
				}
				else
				{
					if (c == '.' && (position + 1 >= text.Length || !char.IsLetterOrDigit(text[position + 1])))
					{
						position++;
						break;
					}
					position++;
				}
			}
		}
	}
}
