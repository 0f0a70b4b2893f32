/*
 * Recursive-descent JSON reader that turns text into LinkedDictionary objects, lists of objects,
 * strings, bools, null, long and double values. It pulls one character at a time from a
 * TextReader: Get fills a one-character buffer in _current and Next empties it, with the zero char
 * meaning the buffer is empty. ReadValue dispatches on the first character, and ReadMap and
 * ReadList call it recursively. Every error, including running out of input, is raised as
 * ArgumentException carrying _index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LauncherLoaderWinForms.Util
{
	public class JsonParser
	{
		private readonly TextReader _reader;
		/// <summary>
		/// default(char) marks an empty buffer; _index counts consumed characters and is used only
		/// in error messages.
		/// </summary>
		private char _current;
		private int _index;

		public static LinkedDictionary<string, object> ParseObject(string s)
		{
			object value = new JsonParser(new StringReader(s)).Parse();
			// A top-level array parses successfully but is rejected here.
			if (!(value is LinkedDictionary<string, object>))
				throw new ArgumentException("Expected a JSON object, not list");

			return (LinkedDictionary<string, object>) value;
		}

		private JsonParser(TextReader reader)
		{
			_reader = reader;
		}

		private object Parse()
		{
			// Only an object or array may start the text; anything after its closing bracket is
			// never read.
			char ld = SkipWs();
			if (ld != '{' && ld != '[')
				throw new ArgumentException("Invalid first char '" + ld + "', should be '{' or '['");

			return ReadValue();
		}

		private object ReadValue()
		{
			// The first character is consumed before dispatch, so ReadMap, ReadList and ReadString
			// start just after the opening character.
			char first = GetAndNext();
			switch (first)
			{
				case '{': return ReadMap();
				case '[': return ReadList();
				case '"': return ReadString();
				case 't':
					if (GetAndNext() == 'r' && GetAndNext() == 'u' && GetAndNext() == 'e')
						return true;
					throw new ArgumentException("Invalid literal 'true' at " + _index);
				case 'f':
					if (GetAndNext() == 'a' && GetAndNext() == 'l' && GetAndNext() == 's' && GetAndNext() == 'e')
						return false;
					throw new ArgumentException("Invalid literal 'false' at " + _index);
				case 'n':
					if (GetAndNext() == 'u' && GetAndNext() == 'l' && GetAndNext() == 'l')
						return null;
					throw new ArgumentException("Invalid literal 'null' at " + _index);
				default:
					var sb = new StringBuilder();
					// The consumed first character is pushed back into the buffer and _index
					// decremented, so the loop below reads it again as part of the number.
					_current = first;
					_index--;
					bool hasNonIntegerNumberChars = false;
					char c;
					int pos;
					// Positions above 10 in the set are '+', '.', 'E' and 'e' and select double:
					// "42" gives long 42, "-1.5e3" gives double -1500; the loop stops at the first
					// other character and leaves it buffered for the caller.
					while ((pos = "0123456789-+.Ee".IndexOf(c = Get())) != -1)
					{
						if (pos > 10)
							hasNonIntegerNumberChars = true;

						sb.Append(c);
						Next();
					}

					string s = sb.ToString();
					try
					{
						if (hasNonIntegerNumberChars)
							return double.Parse(s, CultureInfo.InvariantCulture);

						return long.Parse(s);
					}
					catch (FormatException e)
					{
						// An unexpected character yields an empty or malformed string here, so it
						// is reported as an invalid number.
						throw new ArgumentException("Invalid number '" + s + "' at " + _index, e);
					}
			}
		}

		private LinkedDictionary<string, object> ReadMap()
		{
			var map = new LinkedDictionary<string, object>();

			// The empty object is handled before the loop; a trailing comma such as {"a":1,} fails
			// because the loop then requires a quote.
			if (SkipWs() == '}')
			{
				Next();
				return map;
			}

			while (true)
			{
				SkipWsCheckAndNext('\"');
				string key = ReadString();
				SkipWsCheckAndNext(':');
				SkipWs();
				// A duplicate key keeps the later value and moves to the end of the key order.
				map[key] = ReadValue();
				char ch = SkipWsCheckAndNext('}', ',');
				if (ch == '}')
					return map;

				if (ch != ',')
					throw new ArgumentException("Expected '}' or ',', got '" + ch + "' at index " + _index);
			}
		}

		private IList<object> ReadList()
		{
			var list = new List<object>();

			// A trailing comma in a list fails because ReadValue then sees ']' and treats it as a
			// number.
			if (SkipWs() == ']')
			{
				Next();
				return list;
			}

			while (true)
			{
				SkipWs();
				list.Add(ReadValue());
				char ch = SkipWsCheckAndNext(']', ',');
				if (ch == ']')
					return list;

				if (ch != ',')
					throw new ArgumentException("Expected ']' or ',', got '" + ch + "' at index " + _index);
			}
		}

		private string ReadString()
		{
			var sb = new StringBuilder();
			char c;
			// Each backslash is resolved by GetEscapeAndNext, so an escaped quote does not end the
			// string.
			while ((c = GetAndNext()) != '\"')
				sb.Append(c == '\\' ? GetEscapeAndNext() : c);

			Next();

			return sb.ToString();
		}

		private char Get()
		{
			// A character is read only when the buffer is empty, so repeated Get calls return the
			// same character.
			if (_current == default(char))
				try
				{
					int i = _reader.Read();
					// End of input always throws, since every caller expects a closing character.
					if (i == -1)
						throw new ArgumentException("Expected more characters at index " + _index);

					// A zero character cannot be buffered because zero already means an empty
					// buffer.
					if (i == 0)
						throw new ArgumentException("Zero char in stream at " + _index);

					_current = (char) i;
				}
				catch (IOException e)
				{
					throw new ArgumentException("IOException at index " + _index, e);
				}

			return _current;
		}

		private char GetAndNext()
		{
			char c = Get();
			Next();
			return c;
		}

		private char SkipWs()
		{
			// Every character up to and including space, control characters among them, counts as
			// whitespace.
			while (Get() <= ' ')
				Next();

			return Get();
		}

		private void SkipWsCheckAndNext(char check)
		{
			char ch = SkipWs();
			if (ch != check)
				throw new ArgumentException("Expected '" + check + "', got '" + ch + "' at index " + _index);

			Next();
		}

		private char SkipWsCheckAndNext(char a, char b)
		{
			char ch = SkipWs();
			if (ch != a && ch != b)
				throw new ArgumentException("Expected '" + a + "' or '" + b + "', got '" + ch + "' at index " + _index);

			Next();

			return ch;
		}

		private void Next()
		{
			_index++;
			_current = default(char);
		}

		private int GetHex()
		{
			char c = char.ToLower(GetAndNext());
			int i = -1;
			if (c >= '0' && c <= '9')
				i = c - '0';
			else if (c >= 'a' && c <= 'f')
				i = c - 'a' + 10;

			if (i == -1)
				throw new ArgumentException(string.Format("Not a hex char: '{0}' at index " + _index, c));

			return i;
		}

		private char GetEscapeAndNext()
		{
			char c = GetAndNext();
			switch (c)
			{
				case '"':
				case '/':
				case '\\':
					return c;
				case 'b': return '\b';
				case 'f': return '\f';
				case 'r': return '\r';
				case 'n': return '\n';
				case 't': return '\t';
				case 'u':
					return (char) ((GetHex() << 12) + (GetHex() << 8) + (GetHex() << 4) + GetHex());
				case 'x':
					// \x with two hex digits is accepted as well, although plain JSON has no such
					// escape.
					return (char) ((GetHex() << 4) + GetHex());
				default:
					throw new ArgumentException(string.Format("Not a escaping char: '{0}' at index " + _index, c));
			}
		}
	}
}
