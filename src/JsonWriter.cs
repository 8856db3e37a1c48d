using System;
using System.Collections.Generic;
using System.IO;
using Windows.UI.Xaml.Controls;

namespace Scriptorium
{

// JsonWriter has routines for writing in the JSON notation.

internal sealed class JsonWriter
	{
	/// INITIALIZATION ///

	// The main use case is SchemaObject.SaveTextInFile,
	// which creates the JsonWriter instance.
	// JsonWriter remembers the TextWriter (opened outer object in C#).


	internal JsonWriter (StringWriter textWriter)
		{
		// Store the pointer to the underlying C# output file object.
		this.textWriter = textWriter;

		// Nesting levels will be tracked (see below).
		levelIsEmpty = new Stack<bool>();
		}

	public string GetString()
	{
		return textWriter.ToString();
	}

	/// <summary>
	/// Apostrophes become double quotes before any substitution, so quotes in arguments are left as
	/// they are. Placeholders {0} to {9} are filled from arguments, and a null argument inserts
	/// nothing. For example, ("{'a':{0}}", "5") gives {"a":5}.
	/// </summary>
	internal static string GetJsonString(string jsonString, params string[] arguments)
		{
		jsonString = jsonString.Replace('\'', '\"');

		// Up to 10 arguments are supported.
		for (int i=0; i < 10; i++)
			{
			string subs = "{" + i + "}";
			int index = jsonString.IndexOf(subs);
			while (index >= 0)
				{
				jsonString =    jsonString.Substring(0, index) +
								arguments[i] +
								jsonString.Substring(index + subs.Length);
				// The search resumes after the inserted text, so an argument containing its own
				// placeholder is not expanded again.
				index = jsonString.IndexOf(subs, index + (arguments[i] ?? string.Empty).Length);
				}
			}
		return jsonString;
		}

	/// METHODS ///

	// These are the key methods that implement the JSON writing tables.
	// There is no such thing as "start writing an object" or "array".
	// That is all defined by the character-level convention of
	// the format. These routines only implement convenient languages for
	// doing the formatting in terms of what we need in the Scriptorium.


	// WriteLine is a no-operation at the moment.

	private void WriteLine()
		{
		}


	// WriteChar writes in one "raw" character that is custom-specified.

	private void WriteChar (Char c)
		{
		textWriter.Write(c);
		}


	// WriteComma writes in the proper JSON comma character,
	// and formats it.

	private void WriteComma()
		{
		textWriter.Write(',');
		WriteLine();
		}


	// WriteColon to be used in later formatting.

	private void WriteColon()
		{
		textWriter.Write(':');
		}


	// WriteString writes strings, with escaping, in the format
	// prescribed by the given string.
	// The escaping characters are listed on http://www.json.org/.

	private void WriteString (string value)
		{
		textWriter.Write('"');

		for (int i = 0; i < value.Length; i++)
			{
			char c = value[i];
			// Both the escaping here and the reading in JsonParser.ReadString must handle the same
			// set of characters.
			switch (c)
				{
				case '\"':  // Double quotation mark
				case '\\':  // Back slash

					textWriter.Write('\\');
					textWriter.Write(c);
					break;

				case Constants.Backspace:
					textWriter.Write("\\b");
					break;

				case Constants.Tab:
					textWriter.Write("\\t");
					break;

				case Constants.NewLine:
					textWriter.Write("\\n");
					break;

				case Constants.FormFeed:
					textWriter.Write("\\f");
					break;

				case Constants.Return:
					textWriter.Write("\\r");
					break;

				case '/':
					// For example, "</script>" is written as "<\/script>". JsonParser reads "\/"
					// back as '/'.
					if (i > 0 && value[i - 1] == '<')
						textWriter.Write("\\/");
						// We need to have this escape character for
						// '/' characters if the previous character was '<',
						// or we get a serious parsing bug with WebViews.
					else
						textWriter.Write('/');
					break;

				default:
					if (c < ' ')
					{
					textWriter.Write("\\u");
					textWriter.Write(((int)(c)).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
					}
					else
					{
					textWriter.Write(c);
					}
					break;
				}
			}

		textWriter.Write('"');
		}
	

	// WriteInt writes a simple integer to the output.

	private void WriteInt (int intValue)
		{
		textWriter.Write(intValue.ToString());
		}


	// WriteLong writes a long integer to the output.

	private void WriteLong (long longValue)
		{
		textWriter.Write(longValue.ToString());
		}


	// WriteDouble writes a double (64-bit) floating point number
	// to the output.

	private void WriteDouble (double doubleValue)
		{
		// The format of the floating point was chosen as the most
		// "natural" format in stack overflow conversation. No "specifics".
		textWriter.Write(String.Format("{0:G}", doubleValue));
		}



	/// OBJECTS ///

	// The objects are written in curly-brace + comma notation of the 
	// JSON format.

	// WriteObjectStart writes the opening curly-brace.

	internal void WriteObjectStart()
		{
		textWriter.Write('{');
		levelIsEmpty.Push(true);
		WriteLine();
		}


	// WriteObjectItemStart writes the opening curly-brace for a case
	// when it's definitely an array item.

	internal void WriteObjectItemStart()
		{
		// The comma, or the first-item mark, belongs to the enclosing array, so it must come
		// before the new level is pushed.
		WriteArrayItem();
		textWriter.Write('{');
		levelIsEmpty.Push(true);
		WriteLine();
		}


	// WriteObjectEnd writes the closing curly-brace.

	internal void WriteObjectEnd()
		{
		// Each End must match a Start. Popping an empty stack throws InvalidOperationException.
		levelIsEmpty.Pop();
		WriteLine();
		textWriter.Write('}');
		}



	/// ARRAYS ///

	// The arrays look similarly as objects, but they use
	// square braces.

	internal void WriteArrayStart()
		{
		textWriter.Write('[');
		levelIsEmpty.Push(true);
		WriteLine();
		}


	internal void WriteArrayEnd()
		{
		levelIsEmpty.Pop();
		WriteLine();
		textWriter.Write(']');
		}


	internal void WriteArrayItem()
		{
		// Especially because of the special formatting used for objects written directly underneath
		// an key in this generalized array subfunction, we want to keep track of the placement
		// within the array, so that we can avoid writing a spurious comma at the beginning of the array list.
		if (levelIsEmpty.Peek())
			{
			// Don't write a comma after the first item.
			levelIsEmpty.Pop();
			levelIsEmpty.Push(false);
			}
		else
			{
			// Write a comma after each subsequent item.
			WriteComma();
			}
		}

	internal void WriteArrayItemInt(int item)
		{
		WriteArrayItem();
		WriteInt(item);
		}

	internal void WriteArrayItemString(string item)
		{
		WriteArrayItem();
		WriteString(item);
		}


	/// BASIC KEY-VALUE-PAIRS ///

	internal void WriteKey (string key)
		{
		// Keys use the same first-item rule as array items, which yields {"a":1,"b":2} with no
		// leading comma.
		if (levelIsEmpty.Peek())
			{
			// Don't write a comma after the first item.
			levelIsEmpty.Pop();
			levelIsEmpty.Push(false);
			}
		else
			{
			// Write a comma after each subsequent item.
			WriteComma();
			}

		WriteString(key);
		WriteColon();
		}


	// WriteNull writes the null value.

	internal void WriteNull()
		{
		textWriter.Write(Constants.Null);
		}



	// Next: basic read/write routines for key-value pairs.
	// They only output anything if the value is not empty.

	
	internal void WriteEmptyArrayValue (string key)
		{
		// Unlike the other value writers, this always writes the key, even for an empty list.
		WriteKey(key);
		// Arrays have a special notation for empty lists.
		textWriter.Write('[');
		textWriter.Write(']');
		}
	

	internal void WriteNullValue (string key)
		{
		WriteKey(key);
		WriteNull();
		}


	internal void WriteTimeValue (string key, DateTime value)
		{
		WriteKey(key);
		// Stored as JavaScript milliseconds, the same encoding WriteDateValue uses.
		// JsonParser.ReadDateTime reads it back.
		WriteLong(Schema.GetJsMillisecondsFromDateTime(value));
		// No apparent 10,000,000 bug.
		}

	internal void WriteDateValue(string key, DateTime value)
		{
		WriteKey(key);
		WriteLong(Schema.GetJsMillisecondsFromDateTime(value));
		// No apparent 10,000,000 bug.
		}

	internal void WriteStringValue (string key, string value)
		{
		if (value != null)
			{
			// Null, empty and whitespace-only values write nothing, not even the key.
			value = value.Trim();
			// Attention: Unicode spaces still not fully implemented here.
			if (value.Length > 0)
				{
				WriteKey(key);
				WriteString(value);
				}
			}
		}


	internal void WriteIntValue (string key, int value)
		{
		WriteKey(key);
		WriteInt(value);
		}

	
	internal void WriteLongValue (string key, long value)
		{
		WriteKey(key);
		WriteLong(value);
		}
		

	internal void WriteBoolValue (string key, bool value)
		{
		WriteKey(key);
		WriteBool(value);
		}		


	// WriteBool writes a Boolean value to the output.

	private void WriteBool (bool value)
		{
		// Since there is no special code for writing
		// Boolean values besides 'true' or 'false',
		// we don't use a key-specific routine for this.
		textWriter.Write(value ? "true" : "false");
		}



	// WriteStringArray writes an array of strings to output.

	internal void WriteStringArray (string key, string[] stringArray)
		{
		// Null and empty arrays are omitted along with their key.
		if (stringArray != null && stringArray.Length != 0)
			{
			WriteKey(key);
			WriteArrayStart();
            for (int i=0; i < stringArray.Length; i++)
                {
                WriteArrayItemString(stringArray[i]);
                }
			WriteArrayEnd();
			}
		}


        // WriteStringValueArray writes an array of strings to output.

        internal void WriteStringValueArray(string key, SValue[] stringArray)
        {
            if (stringArray != null && stringArray.Length != 0)
            {
                WriteKey(key);
                WriteArrayStart();
                for (int i = 0; i < stringArray.Length; i++)
                {
                    WriteArrayItemString(stringArray[i].AsString);
                }
                WriteArrayEnd();
            }
        }

        // WriteIntArray writes an array of integers to output.

        internal void WriteIntArray(string key, int[] intArray)
        {
            if (intArray != null && intArray.Length != 0)
            {
                WriteKey(key);
                WriteArrayStart();
                for (int i = 0; i < intArray.Length; i++)
                {
                    WriteArrayItemInt(intArray[i]);
                }
                WriteArrayEnd();
            }
        }

        // WriteIntValueArray writes an array of integers to output.

        internal void WriteIntValueArray(string key, SValue[] intArray)
        {
            if (intArray != null && intArray.Length != 0)
            {
                WriteKey(key);
                WriteArrayStart();
                for (int i = 0; i < intArray.Length; i++)
                {
                    WriteArrayItemInt(intArray[i].AsInt);
                }
                WriteArrayEnd();
            }
        }


	/// LOCALS ///

	private TextWriter textWriter;                  // Underlying output text writer.
	/// <summary>
	/// One entry per open object or array. It is true until the first key or item has been written
	/// at that level.
	/// </summary>
	private readonly Stack<bool> levelIsEmpty;      // Whether each nesting level has no items yet.
    }
}
