using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Resources;
using System.Collections.Generic;
using Windows.UI.Xaml;

namespace Scriptorium
{
// JsonParser has routines that facilitate reading an input
// text file in Json format. It knows how to deserialize
// all data that Scriptorium needs.
internal sealed class JsonParser
{
	/// INITIALIZATION ///

	// Such instances are usually created to parse
	// an opened file, or a string.

	internal JsonParser (TextReader textReader)
		{
		// Remember the input object for reading
		// from its underlying source text file.

		this.textReader = textReader;

		// Every time we have read a character
		// we need to remember it here too.
		// Instead of reading the first character up front
		// and then handling it later, we set it to space,
		// which means "whitespace", which will be skipped
		// over quickly, and actually start reading the file.
		nextChar = ' ';
		// Seeding with a space makes SkipWhitespace read the first real character. From then on,
		// nextChar always holds the next unconsumed, non-whitespace character between calls.
		SkipWhitespace();

		// We also will need a buffer for efficiently
		// building the parsed strings as we read along.
		stringBuilder = new StringBuilder();
		}


	/// PRIMITIVE READING ROUTINES ///

	// ReadNextChar is as low-level as it gets;
	// reads in the next character from the input text file.

	private void ReadNextChar()
		{
		// TextReader.Read returns -1 at end of input, which casts to '\xFFFF'. The error is raised
		// on the next read after that, and a literal U+FFFF in the input ends reading the same
		// way.
		if (nextChar == '\xFFFF')
			throw new JsonParserException("JSON: Unexpected end of file.");
		nextChar = (char) textReader.Read();
		// If we're reading past the end of file,
		// we get this funny value of nextChar.
		// This has a very low probability of happening on real files,
		// and we're going to do a check for the above situation.
		}


	// SkipWhitespace skips over all spaces, tabs,
	// line-breaks and carriage-returns in the input text file.

	private void SkipWhitespace()
		{
		// Char.IsWhiteSpace also skips Unicode spaces, not only the four JSON whitespace
		// characters.
		while (Char.IsWhiteSpace(nextChar))
			ReadNextChar();
		}


	// ReadChar reads in one specified character,
	// or throws an exception.

	private  void ReadChar(Char c)
		{
		// Because ReadChar also skips trailing whitespace, callers can test nextChar right after
		// it.
		if (nextChar != c)
			throw new JsonParserException($"JSON: Character '{c}' expected");
		ReadNextChar();
		SkipWhitespace();
		}


	/// OBJECTS ///

	// Objects in the JSON notation are defined in simple curly brace
	// notation with a comma-separation of the items, as in

//	 { "key1": value1 , "key2": value2 , "key3": value3 , . . . }

	// The "keys" are always simple strings in the ordinary double quotes,
	// as in "key1", but the values can be general values:
	// numbers, strings, lists or also other objects.

	// Note that the formatting commonly uses line-breaks between
	// items that are separated by commas, but this doesn't matter,
	// since all the white-space, including line-breaks, gets skipped.


	// ReadObjectStart reads in the '{'.

	internal bool ReadObjectStart()
		{
		// For "{}" this returns false. Callers then skip their item loop and go straight to
		// ReadObjectEnd.
		ReadChar('{');

		// Return true if we're not right at the end of the
		// object notation with '}'. In such a case, we're dealing
		// with an empty object, and should skip further object reading
		// routines, while still doing all the normal cleanup.
		return !IsAtObjectEnd;
		}


	// ReadObjectEnd reads in the '}'.

	internal void ReadObjectEnd()
		{
		ReadChar('}');
		}
	// It doesn't really matter when this routine is called,
	// since all white-space gets skipped.



	/// ARRAYS ///

	// Arrays in the JSON notation are defined in simple square brace
	// notation with a comma-separation of the items, as in

//	 [ "value1" , "value2" , "value3" , . . . ]

	// and similar to the above objects.


	// ReadArrayStart reads in the '['.

	internal bool ReadArrayStart()
		{
		ReadChar('[');

		// Return true, like above. In this case, if true is returned,
		// we're dealing with an empty array, similarly as above.
		return !IsAtArrayEnd;
		}


	// ReadArrayEnd reads in the ']'.

	internal void ReadArrayEnd()
		{
		ReadChar(']');
		}
	// It doesn't really matter when this routine is called,
	// since all white-space gets skipped.



	/// COMMAS ///

	// ReadComma reads in the ','. Note that it returns
	// false if it can't find it. This is because we use
	// the method as an indication that we're at the end
	// of an array or object list.

	internal bool ReadComma()
		{
		if (nextChar != ',')
			return false;
		ReadNextChar();
		SkipWhitespace();
		return true;
		}


	/// IDENTIFIERS ///

	// JSON file must contain true, false and null as lowercase unquoted strings,
	// and these look like identifiers in some programming languages.

	// IsAtIdentifier is true when the next character may be the first
	// letter of a rudimentary identifier.

	private bool IsAtIdentifier
		{
		get
			{
			// Only a to z count, which covers true, false and null. Upper-case words are not
			// recognized.
			return ('a' <= nextChar) && (nextChar <= 'z');
			}
		}


	// ReadIdentifier reads in and returns a rudimentary lowercase
	// identifier that consists only of basic lowercase alphabetic characters.

	private string ReadIdentifier()
		{
		String s = "";
		while (('a' <= nextChar) && (nextChar <= 'z'))
			{
			s += nextChar;   // Add char.
			ReadNextChar();
			}

		if (s.Length == 0)
			throw new JsonParserException("JSON: Identifier expected");

		SkipWhitespace();
		return s;
		}


	/// NATURAL VALUES ///

	// There is only one naturally occurring value in JSON, and that is
	// Boolean, which consists of a string represenation of the two
	// possible values, "true" and "false". In javascript, the '!'
	// characters represent the usual logical operator "not".

	internal bool ReadBool()
		{
		// Any other lowercase word, null included, throws here.
		string s = ReadIdentifier();
		if ((s != "true") && (s != "false"))
			throw new JsonParserException("JSON: Boolean value expected");

		return s == "true";
		}


	/// SCRIPTORIUM OBJECTS ///

	// Now we're going into the Scriptorium-specific objects.
	// These are still utilizing only the numbers, strings, lists
	// and values described above, but have nice C#-compatible interface.


	// Date and time

	internal DateTime ReadDateTime()
		{
		// A quoted value goes to ATimeProperty. A number is taken as JavaScript milliseconds,
		// which is what JsonWriter.WriteTimeValue writes.
		if (IsAtString)
			return ATimeProperty.ParseSerializedValue(ReadString());
		else
			return Schema.GetDateTimeFromJSMilliseconds(ReadLong());
		}


	/// STRINGS ///

	// ReadString returns the string value stored in the input file.
	// It's our default deserialization routine.

	// It no longer reads the keys,
	// since we noticed that we always want to cache the keys
	// (and read them in SchemaFillData), rather than evaluate them dynamically.

	internal string ReadString()
		{
		// An unquoted null is read as a string value of null. Any other word starting with 'n'
		// throws in ReadNull.
		if (nextChar == 'n')
			{
			ReadNull();
			return null;
			}

		if (nextChar != '\"')
			throw new JsonParserException("JSON: String expected '\"'");

		// The same builder is reused for every string, so it must be cleared first.
		stringBuilder.Clear();
		ReadNextChar();
		const int hexadecimalRadix = 16;
		const int lowerCaseHexadecimalThreshold = 10;


		while (nextChar != '\"')
			{
			// A double quote character ends the string.

			// Yet actually the loop really has a few exit points
			// for anomalous situations, like if the JSON file
			// isn't being exported properly from Firefox,
			// then the possibility of putting a message into
			// the Debug output is also allowed for.
			if (nextChar == '\\')
				{
				// This is the case the JSON string needs to be unescaped.
				// The reverse is done in JsonWriter.WriteString,
				// the only differemce is in what to do with '/' symbols.
				ReadNextChar();
				switch (nextChar)
					{
					case '"':
						stringBuilder.Append('"');
						ReadNextChar();
						break;

					case '\\':
						stringBuilder.Append('\\');
						ReadNextChar();
						break;

					case '/':
						stringBuilder.Append('/');
						ReadNextChar();
						break;

					case 'b':
						stringBuilder.Append(Constants.Backspace);
						ReadNextChar();
						break;

					case 'f':
						stringBuilder.Append(Constants.FormFeed);
						ReadNextChar();
						break;

					case 'n':
						stringBuilder.Append(Constants.NewLine);
						ReadNextChar();
						break;

					case 'r':
						stringBuilder.Append(Constants.Return);
						ReadNextChar();
						break;

					case 't':
						stringBuilder.Append(Constants.Tab);
						ReadNextChar();
						break;

					case 'u':
						ReadNextChar();
						int result = 0;
						for (int i = 0; i < 4; i++)
							{
							// This is parsing a
							// 4-digit hexadecimal number.
							// This is the standard form to
							// write 4-hexadecimal-digit numbers,
							// it is confirmed by a stackoverflow.com citation
							// http://stackoverflow.com/questions/148210/converting-unicode-to-utf-8-in-json
							if ('0' <= nextChar && nextChar <= '9')
								result = hexadecimalRadix * result + (nextChar - '0');
							else if ('A' <= nextChar && nextChar <= 'F')
								result = hexadecimalRadix * result +
									(lowerCaseHexadecimalThreshold + nextChar - 'A');
							else if ('a' <= nextChar && nextChar <= 'f')
								result = hexadecimalRadix * result +
									(lowerCaseHexadecimalThreshold + nextChar - 'a');
							else
								break;
							ReadNextChar();
							}

						// As of May 2012, this works for writing only
						// basic Unicode characters below 0xFFFF.
						stringBuilder.Append((char) result);
						break;

					// An unknown escape drops both the backslash and the character after it.
					default:
						Debug.WriteLine("This escaped character code is not supported in Scriptorium JSON deserializer:");
						Debug.WriteLine(nextChar);
						ReadNextChar();
						break;
					}
				}
			else
				{
				stringBuilder.Append(nextChar);
				ReadNextChar();
				}
			}

		ReadChar('\"');

		// To simplify the code in the parsed string
		// protocol (where the existing code was converting null to ""),
		// we no longer return "" from here, this means that SchemaProperty.ParseSerializedValue
		// doesn't need to check for "" being the same as null.

		// We also trim the string, which is proving troublesome, since
		// the spaces may need to be conserved.

		string str = stringBuilder.ToString().Trim();
		if (str == "")
			return null;
		else
			return str;
		}



	// ReadKeyName is similar to ReadString,
	// but is used in a different context, so it might
	// get redesigned later. For now the code seems convenient.
	// It returns the string before ':'.

	internal string ReadKeyName()
		{
		// Keys go through the same trimming, so a blank key comes back as null.
		string str = ReadString();
		ReadChar(':');
		return str;
		}


	// ReadStringOrNull reads in a string (like ReadString)
	// but also accepts the possibility of writing a null,
	// in which case it returns null.

	internal string ReadStringOrNull()
		{
		if (nextChar == Constants.Null[0])
			{
			ReadNull();
			return null;
			}

		return ReadString();
		}


	// ReadNull skips reading in 'null', which is read in
	// as the identifier. If there's something other than null,
	// it throws an exception.

	internal void ReadNull()
		{
		if (ReadIdentifier() != Constants.Null)
			throw new JsonParserException("JSON null expected");
		}


	/// NUMBERS ///

	// ReadInt reads in an integer.

	internal int ReadInt()
		{
		// The cast keeps only the low 32 bits of values outside the int range.
		return (int) ReadLong();
		}


	// ReadLong reads in a long integer.

	internal long ReadLong()
		{
		// A leading '+' is accepted, and a lone sign with no digits reads as 0. For example, "-12"
		// gives sign -1 and digits 12, so -12.
		if (!IsAtNumber)
			throw new JsonParserException("Integer number expected");

		int sign;
		if (nextChar == '-')
			{
			sign = -1;
			ReadNextChar();
			}
		else if (nextChar == '+')
			{
			sign = 1;
			ReadNextChar();
			}
		else
			sign = 1;

		long result = 0;
		while ('0' <= nextChar && nextChar <= '9')
			{
			result = 10 * result + (nextChar - '0');
			ReadNextChar();
			}

		SkipWhitespace();
		return sign * result;
		}


	// ReadDouble reads in a double-precision floating point number.

	internal double ReadDouble()
		{
		if (!IsAtNumber)
			throw new JsonParserException("Integer number expected");

		int sign;
		if (nextChar == '-')
			{
			sign = -1;
			ReadNextChar();
			}
		else if (nextChar == '+')
			{
			sign = 1;
			ReadNextChar();
			}
		else
			sign = 1;

		// For example, "1.25e2" reads 1, adds 0.2 and 0.05 to give 1.25, then multiplies by 10^2
		// to give 125.
		double result = 0.0;
		while ('0' <= nextChar && nextChar <= '9')
			{
			result = 10.0 * result + (nextChar - '0');
			ReadNextChar();
			}

		if (nextChar == '.')
			{
			ReadNextChar();
			double place = 0.1;
			while ('0' <= nextChar && nextChar <= '9')
				{
				result += place * (nextChar - '0');
				place *= 0.1;
				ReadNextChar();
				}
			}

		if (nextChar == 'e' || nextChar == 'E')
			{
			ReadNextChar();
			// The exponent must start with a digit or sign, or ReadInt throws. It also skips
			// whitespace after the exponent.
			int exp = ReadInt();
			result *= Math.Pow(10.0, exp);
			}

		SkipWhitespace();
		return sign * result;
		}



	/// LISTS ///

	// ReadIntList reads in a list of integers into a supplied list object.

	internal void ReadIntList(List<int> intList)
		{
		// The list is cleared first, so "[]" leaves it empty.
		intList.Clear();
		if (ReadArrayStart())
			do
				{
				intList.Add(ReadInt());
				}
			while (ReadComma());
		ReadArrayEnd();
		}


	// ReadStringList reads in a list of strings into a supplied string list object.

	internal void ReadStringList(List<string> stringList)
		{
		stringList.Clear();
		if (ReadArrayStart())
			do
				{
				// Null and blank strings are dropped, so the list can be shorter than the JSON
				// array.
				string str = ReadString();
				if (str != null)
					stringList.Add(str);
				}
			while (ReadComma());
		ReadArrayEnd();
		}


	// ReadStringValueList reads in a list of strings into a supplied string list object.
	// ReadStringValueList is intended for use with SValue.

	internal void ReadStringValueList(List<SValue> stringValueList)
		{
		// No duplicates.
		stringValueList.Clear();
		if (ReadArrayStart())
			do
				{
				string str = ReadString();
				if (str != null)
					{
					// The linear scan keeps the first occurrence of each string in its original
					// order, at quadratic cost for long lists.
					bool found = false;
					for (int i = 0; i < stringValueList.Count; i++)
						if (stringValueList[i].AsString == str)
							{
							found = true;
							// If the string is already there,
							// this most likely was a bad entry in the database.
							// For the time being, we'll ignore it.
							break;
							}
					if (!found)
						stringValueList.Add(new SValue(str));
					}
				}
			while (ReadComma());
		ReadArrayEnd();
		}


	internal SValue[] ReadStringValuesArray()
		{
		// The buffer is shared between calls. ToArray gives the caller its own copy, and an empty
		// list yields null.
		if (stringListBuffer == null)
			stringListBuffer = new List<SValue>();
		ReadStringValueList(stringListBuffer);
		if (stringListBuffer.Count == 0)
			return null;
		return stringListBuffer.ToArray();
		}

	// Attention: this object or methods is not thread safe.


	// ReadStringArray reads in a list of strings into an array.

	internal string[] ReadStringArray()
		{
		List<string> stringList = new List<string>();
		ReadStringList(stringList);
		// Empty arrays come back as null, not as zero-length arrays. JsonWriter omits empty
		// arrays, so both read as absent.
		if (stringList.Count == 0)
			return null;
		return stringList.ToArray();
		}


	// ReadIntArray reads in a list of integers into an array.

	internal int[] ReadIntArray()
		{
		List<int> intList = new List<int>();
		ReadIntList(intList);
		if (intList.Count == 0)
			return null;
		return intList.ToArray();
		}



	/// GENERIC ///

	// ReadValue is used as a subroutine of SchemaProperty.ReadObject
	// for skipping the reading of objects that don't exist in
	// the Scriptorium Schema. In contrast to the other read routines above,
	// this one doesn't make sense as a subroutine to other routines.

	internal void ReadValue()
		{
		// Consumes one value of any kind without keeping it. If nextChar starts none of them,
		// nothing is consumed and nothing is thrown. IsAtNull is tested before IsAtIdentifier.
		if (IsAtArrayStart)
			{
			if (ReadArrayStart())
				do
					{
					ReadValue();
					}
				while (ReadComma());
			ReadArrayEnd();
			}
		else if (IsAtObjectStart)
			{
			if (ReadObjectStart())
				do
					{
					ReadKeyName();
					ReadValue();
					}
				while (ReadComma());
			ReadObjectEnd();
			}
		else if (IsAtString)
			{
			ReadString();
			}
		else if (IsAtNumber)
			{
			// Reading as double also consumes fraction and exponent parts that ReadLong would stop
			// at.
			ReadDouble();
			}
		else if (IsAtNull)
			{
			ReadNull();
			}
		else if (IsAtIdentifier)
			{
			ReadIdentifier();
			}
		}


	/// POSITION STATUSES ///

	// Next, a bunch of auxiliary methods that return the status of
	// what kind of data type we will be reading in next.

	internal bool IsAtObjectStart
		{
		get { return (nextChar == '{'); }
		}


	private bool IsAtObjectEnd
		{
		get { return (nextChar == '}'); }
		}   


	internal bool IsAtArrayStart
		{
		get	{ return (nextChar == '['); }
		}


	private bool IsAtArrayEnd
		{
		get	{ return (nextChar == ']'); }
		}

	internal	bool IsAtString
		{
		get { return (nextChar == '\"'); }
		}


	internal bool IsAtNumber
		{
		get
			{
			// A sign counts as the start of a number, matching ReadLong and ReadDouble.
			return
				('0' <= nextChar && nextChar <= '9') ||
				(nextChar == '-') || (nextChar == '+');
			}
		}
	

	internal	bool IsAtNull
		{
		get { return (nextChar == Constants.Null[0]); }
		// The is-at-null check is different from other checks above.
		// Rather than checking string starting in a certain character or
		// quote, it checks the character that the string "null" starts in.
		}


	/// LOCALS ///

	private TextReader textReader;                  // Underlying source text file being read.
	private Char nextChar;                          // The look-ahead character.
	
	// Buffers.
	private StringBuilder stringBuilder;		    // General purpose string working buffer.
	private List<SValue> stringListBuffer;		    // General purpose string-list working buffer.
	}
}
