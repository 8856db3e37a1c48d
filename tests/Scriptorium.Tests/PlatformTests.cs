/*
 * Tests three helpers on their own. The pull-style JSON reader is driven token by token: object
 * start, key name, value, comma. It must throw its own exception for a missing colon or an
 * unclosed array. The HTML filler replaces {name} with a value from its name/value pairs and
 * {{key}} with a localized string, and must refuse a name it was not given. The localized-string
 * lookup fills its arguments by position.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Scriptorium.Tests
{
	public class PlatformTests
	{
		[Fact]
		public void JsonReader_ReadsEscapesAndNestedValues_AndRefusesBrokenInput()
		{
			var json = new JsonParser(new StringReader("{ \"t\": \"a\\tb\\u0041\\nc\", \"list\": [1, 2], \"skip\": {\"x\": [null, true]}, \"n\": null }"));
			Assert.True(json.ReadObjectStart());
			Assert.Equal("t", json.ReadKeyName());
			Assert.Equal("a\tbA\nc", json.ReadString());
			json.ReadComma();
			Assert.Equal("list", json.ReadKeyName());
			Assert.Equal(new[] { 1, 2 }, json.ReadIntArray());
			json.ReadComma();
			Assert.Equal("skip", json.ReadKeyName());
			// ReadValue takes in the whole nested object under "skip", inner array included, so
			// the next token is the comma before "n".
			json.ReadValue();
			json.ReadComma();
			Assert.Equal("n", json.ReadKeyName());
			Assert.Null(json.ReadStringOrNull());
			json.ReadObjectEnd();

			// The colon after the key is missing, so reading the key name must fail.
			var broken = new JsonParser(new StringReader("{ \"t\" \"x\" }"));
			broken.ReadObjectStart();
			Assert.Throws<JsonParserException>(() => broken.ReadKeyName());
			Assert.Throws<JsonParserException>(() => new JsonParser(new StringReader("[ 1 ")).ReadIntArray());
		}

		[Fact]
		public void AppendHtml_SubstitutesArgumentsAndLocalizedKeys_AndRefusesUnknownNames()
		{
			var html = new StringBuilder();
			HtmlBridge.AppendHtml(html, "<b id=\"{id}\">{{btn_cancel}}</b>{title}", "id", "7", "title", "T");
			Assert.Equal("<b id=\"7\">Cancel</b>T", html.ToString());
			Assert.ThrowsAny<Exception>(() => HtmlBridge.AppendHtml(new StringBuilder(), "{missing}", "id", "7"));
		}

		[Fact]
		public void LocalizedString_FillsItsArgumentsInOrder_AndIsEmptyForAnUnknownKey()
		{
			Assert.Equal("Link: next", LocalizationService.GetString("catalogview_relatedLink", "next"));
			Assert.Equal("", LocalizationService.GetString("no_such_key"));
		}

	}
}
