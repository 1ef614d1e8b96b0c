/*
 * Pins the behaviour of the Json helper. ParseObject turns text into dictionaries, List<object>,
 * long, double, string, bool and null, and returns null for anything that is not one complete
 * object. Write produces compact or two-space-indented text that parses back to the same compact
 * output. Truthy and PyStr follow Python's truthiness and str() rules.
 */
using System;
using System.Collections.Generic;
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesEveryValueKindWithOrdinalKeys()
        {
            // "big" is 2^53+1, which a double cannot hold exactly. The exact long asserted below
            // proves integers are parsed without going through double.
            var d = Json.ParseObject("{\"n\": 42, \"big\": -9007199254740993, \"f\": 1.5, \"e\": 2e3, \"s\": \"a\\\"\\u0416\\n\", " +
                "\"t\": true, \"no\": false, \"z\": null, \"a\": [1, \"x\", []], \"o\": {\"k\": {}}, \"K\": 1}");
            // Integers come back as long, while numbers with a fraction or exponent come back as
            // double, so 2e3 becomes 2000.0.
            Assert.Equal(42L, d["n"]);
            Assert.Equal(-9007199254740993L, d["big"]);
            Assert.Equal(1.5, d["f"]);
            Assert.Equal(2000.0, d["e"]);
            Assert.Equal("a\"Ж\n", d["s"]);
            Assert.Equal(true, d["t"]);
            Assert.Equal(false, d["no"]);
            Assert.True(d.ContainsKey("z") && d["z"] == null);
            Assert.Equal(new List<object> { 1L, "x", new List<object>() }, (List<object>)d["a"]);
            Assert.IsType<Dictionary<string, object>>(((Dictionary<string, object>)d["o"])["k"]);
            // Keys are compared exactly: "K" is found, and Get on the missing lowercase "k" gives
            // null instead of throwing.
            Assert.Equal(1L, d["K"]);
            Assert.Null(Json.Get(d, "k"));
        }

        /// <summary>
        /// Each case falls short of a single complete object: HTML, an array, a bare string, an
        /// unclosed brace, trailing text, single quotes, empty text and null.
        /// </summary>
        [Theory]
        [InlineData("<html><body>503 Service Unavailable</body></html>")]
        [InlineData("[1, 2]")]
        [InlineData("\"text\"")]
        [InlineData("{\"a\": 1")]
        [InlineData("{\"a\": 1} tail")]
        [InlineData("{'a': 1}")]
        [InlineData("")]
        [InlineData(null)]
        public void NonObjectTextGivesNull(string text)
        {
            Assert.Null(Json.ParseObject(text));
        }

        [Fact]
        public void WriteRoundTripsAndIsStable()
        {
            // Includes an int (7) next to a long (5L) to show both are written as plain integers.
            var d = new Dictionary<string, object>
            {
                { "s", "кавычка \" и \\ \n\u0001" }, { "l", 5L }, { "i", 7 }, { "d", 0.25 }, { "b", false }, { "n", null },
                { "a", new List<object> { 1L, new Dictionary<string, object> { { "x", true } } } }, { "e", new List<object>() },
            };
            string compact = Json.Write(d, false);
            Assert.Equal("{\"s\":\"кавычка \\\" и \\\\ \\n\\u0001\",\"l\":5,\"i\":7,\"d\":0.25,\"b\":false,\"n\":null,\"a\":[1,{\"x\":true}],\"e\":[]}", compact);
            string indented = Json.Write(d, true);
            Assert.Contains("\n  \"l\": 5,", indented);
            // The round trip goes indented text, then parse, then compact. The int 7 comes back as
            // a long, yet the output text is identical.
            Assert.Equal(compact, Json.Write(Json.ParseObject(indented), false));
        }

        [Fact]
        public void TruthyAndPyStrFollowPython()
        {
            // Falsy values are null, false, zero in every numeric type, the empty string and empty
            // collections.
            foreach (object f in new object[] { null, false, 0L, 0, 0.0, "", new List<object>(), new Dictionary<string, object>() })
                Assert.False(Json.Truthy(f));
            // "0" is a non-empty string and a list holding null is non-empty, so both are truthy.
            foreach (object t in new object[] { true, 2L, -1, 0.5, "0", new List<object> { null }, Kit.Obj("a", 1L) })
                Assert.True(Json.Truthy(t));
            Assert.Equal("None", Json.PyStr(null));
            Assert.Equal("True", Json.PyStr(true));
            Assert.Equal("False", Json.PyStr(false));
            Assert.Equal("-12", Json.PyStr(-12L));
            // Whole doubles keep a ".0", so they stay distinct from longs in the text.
            Assert.Equal("2.0", Json.PyStr(2.0));
            Assert.Equal("1.5", Json.PyStr(1.5));
            Assert.Equal("текст", Json.PyStr("текст"));
            // GetString gives null when the value is not a string; it never converts the number to
            // text.
            Assert.Null(Json.GetString(Kit.Obj("n", 1L), "n"));
            Assert.Null(Json.Get(null, "n"));
        }
    }
}
