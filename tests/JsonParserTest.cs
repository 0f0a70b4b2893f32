/*
 * Tests the JSON parser's typing of numbers, its unescaping of strings and its rejection, by
 * ArgumentException, of malformed input and of top-level values that are not objects.
 */
using System;
using System.Collections.Generic;
using LauncherLoaderWinForms.Util;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    public class JsonParserTest
    {
        [Fact]
        public void ReadsWholeNumbersAsLongAndOthersAsDouble()
        {
            // Whole numbers, negatives included, come back as long even beyond int range. A
            // fraction or exponent gives double, so 1e3 reads as 1000.0.
            var json = JsonParser.ParseObject("{\"size\": 1234567890123, \"neg\": -7, \"ratio\": -2.5, \"exp\": 1e3, \"list\": [true, false, null]}");

            Assert.Equal(1234567890123L, json["size"]);
            Assert.Equal(-7L, json["neg"]);
            Assert.Equal(-2.5, json["ratio"]);
            Assert.Equal(1000.0, json["exp"]);
            Assert.Equal(new List<object> { true, false, null }, json["list"]);
        }

        [Fact]
        public void UnescapesStrings()
        {
            // Beyond the standard escapes, \x followed by hex 41 gives A; the empty object parses
            // to an empty LinkedDictionary.
            var json = JsonParser.ParseObject("{\"path\": \"a\\\"b\\\\c\\/d\\b\\f\\n\\r\\t\\u0416\\x41\", \"next\": {}}");

            Assert.Equal("a\"b\\c/d\b\f\n\r\t\u0416A", json["path"]);
            Assert.Empty(((LinkedDictionary<string, object>) json["next"]).Keys);
        }

        [Theory]
        [InlineData("")]
        [InlineData("\"text\"")]
        [InlineData("[1, 2]")]
        [InlineData("{\"a\": 1")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\": 1 \"b\": 2}")]
        [InlineData("{\"a\": tru}")]
        [InlineData("{\"a\": 1-2}")]
        [InlineData("{\"a\": \"\\q\"}")]
        [InlineData("{\"a\": \"\\u00g0\"}")]
        public void RefusesBadInput(string input)
        {
            Assert.Throws<ArgumentException>(() => JsonParser.ParseObject(input));
        }
    }
}
