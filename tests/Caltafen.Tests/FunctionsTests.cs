/*
 * Tests Caltafen.Functions in two ways. One test runs examples/functions.dkl through dkl and
 * checks its rendered elements. The others call Records, Lists, Tables, DKTable, the two Strings
 * classes and OS directly, checking type codes, null handling, pivot filling, round trips and
 * large process output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Caltafen.Functions;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// Caltafen.Functions: the example run by dkl, then the rules of each family.
    /// </summary>
    public class FunctionsTests
    {
        [Fact]
        public void ExampleRunsThroughDkl()
        {
            // Runs with the examples folder as working directory, so the script name resolves
            // there.
            var output = Run.Program(Run.Dkl, Path.Combine(Run.Root, "examples"), null, "functions.dkl", "-hide-log");
            Assert.Contains("<strings upper=\"HOLA\" pad=\"007\" md5=\"900150983cd24fb0d6963f7d28e17f72\" b64=\"aG9sYQ==\" />", output);
            Assert.Contains("<lists count=\"2\" />", output);
            Assert.Contains("<records name=\"Ana\" agetype=\"2\" />", output);
            Assert.Contains("<tables rows=\"1\" first=\"Ana\" />", output);
            Assert.Contains("row(\"Ana\",\"30\")", output);
        }

        [Fact]
        public void Records_PathsAndTypeCodes()
        {
            // Only the outer dictionary ignores case; the nested ones use the default comparer.
            var rec = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "a", new Dictionary<string, object> { { "b", new Dictionary<string, object> { { "c", 5m }, { "s", "x" }, { "l", new List<object>() } } } } } };
            // Type codes as shown: decimal 2, string 1, list 3, missing field 0, and a null field
            // also 3.
            Assert.Equal(2, Records.field_typeof(rec, "a/b/c"));
            Assert.Equal(1, Records.field_typeof(rec, "a/b/s"));
            Assert.Equal(3, Records.field_typeof(rec, "a/b/l"));
            Assert.Equal(0, Records.field_typeof(rec, "a/b/none"));
            rec["n"] = null;
            Assert.Equal(3, Records.field_typeof(rec, "n"));
            // "A/b/c" is found because only the first segment meets the case-insensitive
            // dictionary; "b" and "c" match exactly.
            Assert.True(Records.field_exists(rec, "A/b/c"));
            Assert.Equal(5m, Records.field_val(rec, "a/b/c"));
            Assert.True(Records.field_remove(rec, "a/b/s"));
            Assert.False(Records.field_exists(rec, "a/b/s"));
            // Called with field list "a" and mapping "a:z", with their separators, the copy gets
            // the key z.
            var copy = (IDictionary<string, object>)Records.record_copyex(rec, null, "a", ",", "a:z", ":");
            Assert.True(copy.ContainsKey("z"));
            // A non-record argument throws a plain Exception with a Spanish message.
            Assert.Equal("El tipo del objeto no es válido.", Assert.Throws<Exception>(() => Records.field_typeof("x", "a")).Message);
        }

        [Fact]
        public void Lists_CountOfNoListIsMinusOne()
        {
            // A null argument is not a list, so the count is -1 rather than 0.
            Assert.Equal(-1, Lists.Count(null));
        }

        [Fact]
        public void Pivot_SumsAndFillsMissingCells()
        {
            var t = new DataTable();
            t.Columns.Add("the month"); t.Columns.Add("shop"); t.Columns.Add("sales", typeof(decimal));
            t.Rows.Add("jan", "A", 5m); t.Rows.Add("jan", "A", DBNull.Value); t.Rows.Add("jan", "A", 3m); t.Rows.Add("feb", "B", 2m);
            // shop values become the columns after "the month", and rows follow first-seen month
            // order. With summing on, jan/A is 5 + 3 = 8, with the DBNull skipped. The missing
            // jan/B cell is filled with "-".
            var p = Tables.Pivot(t, "shop", "the month", "sales", "-", true);
            Assert.Equal(new[] { "the month", "A", "B" }, new[] { p.Columns[0].ColumnName, p.Columns[1].ColumnName, p.Columns[2].ColumnName });
            Assert.Equal("8", p.Rows[0]["A"].ToString());
            Assert.Equal("-", p.Rows[0]["B"].ToString());
            Assert.Equal("2", p.Rows[1]["B"].ToString());
            // Without summing, jan/A holds 3, the last of 5, null and 3.
            Assert.Equal("3", Tables.Pivot(t, "shop", "the month", "sales", "", false).Rows[0]["A"].ToString());
        }

        [Fact]
        public void DKTable_TextAndXmlRoundTrip()
        {
            var t = new DKTable("sales");
            t.Columns.Add("name", typeof(string)); t.Columns.Add("qty", typeof(int)); t.Columns.Add("big", typeof(long));
            t.Columns.Add("price", typeof(decimal)); t.Columns.Add("ok", typeof(bool)); t.Columns.Add("when", typeof(DateTime)); t.Columns.Add("s", typeof(short));
            // The first row covers a quoted string, a long beyond int range and a DateTime; the
            // second row is all nulls.
            t.Rows.Add("Ana \"A\"", 3, 9000000000L, 2.5m, true, new DateTime(2026, 1, 2, 3, 4, 5), (short)7);
            t.Rows.Add(null, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            // The text from ToString rebuilds the table name, the column types and the DBNull
            // cells.
            var back = (DataTable)DKTable.CreateFromString(t.ToString());
            Assert.Equal("sales", back.TableName);
            Assert.Equal(typeof(long), back.Columns["big"].DataType);
            Assert.Equal("Ana \"A\"", back.Rows[0]["name"]);
            Assert.Equal(9000000000L, back.Rows[0]["big"]);
            Assert.Equal(2.5m, back.Rows[0]["price"]);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), back.Rows[0]["when"]);
            Assert.Equal(DBNull.Value, back.Rows[1]["qty"]);
            var fromXml = new DKTable();
            // The XML round trip keeps the bool value typed.
            fromXml.FromXML(t.ToXML());
            Assert.Equal(true, fromXml.Rows[0]["ok"]);
        }

        [Fact]
        public void Strings_EncodingsAndEncryption()
        {
            // Encoding names are trimmed and matched without case; "utf8bom" has a 3-byte preamble
            // and "utf8" has none.
            Assert.IsType<UTF32Encoding>(Caltafen.Functions.Strings.EncodingByName(" UTF32 "));
            Assert.Equal(3, Caltafen.Functions.Strings.EncodingByName("utf8bom").GetPreamble().Length);
            Assert.Empty(Caltafen.Functions.Strings.EncodingByName("utf8").GetPreamble());
            Assert.Equal("aABvAGwAYQA=", Caltafen.Functions.Strings.EncodeB64("hola", "unicode"));
            // Encrypt output differs from the input, and Decrypt with the same key restores it.
            var secret = Caltafen.Functions.Strings.Encrypt("texto secreto", "test-key");
            Assert.NotEqual("texto secreto", secret);
            Assert.Equal("texto secreto", Caltafen.Functions.Strings.Decrypt(secret, "test-key"));
            // The Encode and Decode of Caltafen.Strings round-trip backslash sequences such as \n
            // and \t in a path.
            Assert.Equal(@"C:\new\table", Caltafen.Strings.Decode(Caltafen.Strings.Encode(@"C:\new\table")));
        }

        [Fact]
        public void OS_ShellExecReadsOutputLargerThanThePipe()
        {
            // seq 1 30000 prints 9×2 + 90×3 + 900×4 + 9000×5 + 20001×6 = 168894 characters, more
            // than a pipe buffer, so output has to be read while the process runs.
            Assert.Equal(168894, OS.shell_exec("seq", "1 30000", true, 0, false).Length);
            // With the last flag true, output on stderr makes shell_exec throw, and the message
            // starts with that output.
            var e = Assert.Throws<Exception>(() => OS.shell_exec("sh", "-c \"seq 1 30000 1>&2\"", true, 0, true));
            Assert.StartsWith("1\n2\n", e.Message);
        }
    }
}
