/*
 * Checks Lib's error-log writers and DataTable conversions, and the string extensions that cut
 * text by length or between two markers, through their results alone. The log checks read files
 * from the ErrLog folder under the test output directory, which other tests write too.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ProjectInvXML;
using Xunit;

namespace P_DorreTra_Data.Tests
{
    public class LibTests
    {
        readonly Lib lib = new Lib();
        readonly string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrLog");

        string Log(string file) => File.ReadAllText(Path.Combine(logDir, file));

        [Fact]
        public void ErrorLogsAppendTheCallerAndMessageOrReplaceTheFile()
        {
            // A fresh stamp for each run keeps the checks from matching lines that an earlier run
            // appended to the same logs.
            string stamp = Guid.NewGuid().ToString("N");
            lib.WriteErroLog(new Exception("ex one " + stamp));
            lib.WriteErroLog(new Exception("ex two " + stamp));
            string ex = Log("ErrLogFileEx.txt");
            Assert.Contains(nameof(ErrorLogsAppendTheCallerAndMessageOrReplaceTheFile), ex);
            Assert.Contains("ex one " + stamp, ex);
            Assert.Contains("ex two " + stamp, ex);

            lib.WriteErroLog("default " + stamp);
            Assert.Contains("default " + stamp, Log("ErrLogFile.txt"));
            lib.WriteErroLog("named one", stamp + ".txt");
            lib.WriteErroLog("named two", stamp + ".txt");
            Assert.Contains("named one", Log(stamp + ".txt"));
            Assert.Contains("named two", Log(stamp + ".txt"));

            lib.CreateErroLog("first", stamp + ".new");
            lib.CreateErroLog("second", stamp + ".new");
            // CreateErroLog replaces the file, so only the second call's text remains, after the
            // caller's name, a space, a newline and a tab.
            Assert.Equal(nameof(ErrorLogsAppendTheCallerAndMessageOrReplaceTheFile) + " \n\t second", Log(stamp + ".new"));
        }

        [Fact]
        public void ConversionsGiveStringColumnsAndEmptyStringsForNull()
        {
            var dt = new DataTable();
            dt.Columns.Add("qty", typeof(decimal));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("made", typeof(DateTime));
            var made = new DateTime(2024, 1, 5, 10, 0, 0, 250);
            dt.Rows.Add(2.5m, DBNull.Value, made);

            var copy = lib.ConvertOfString(dt);
            Assert.All(copy.Columns.Cast<DataColumn>(), c => Assert.Equal(typeof(string), c.DataType));
            Assert.Equal("2.5", copy.Rows[0]["qty"]);
            // ConvertOfString works on a copy, so the source table keeps its decimal column.
            Assert.Equal(typeof(decimal), dt.Columns["qty"].DataType);

            Assert.Equal("", lib.ConvertNullToString(copy).Rows[0]["name"]);

            dt.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value);
            var rows = lib.ConvertNullToString(dt).Rows.Cast<DataRow>();
            // Only string columns have nulls replaced by an empty string; the null decimal and
            // date in the second row stay DBNull.
            Assert.Equal(new object[] { 2.5m, "", made, DBNull.Value, "", DBNull.Value }, rows.SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void StringHelpersCutWithinTheText()
        {
            Assert.Equal("abc", "abcdef".Truncate(3));
            Assert.Equal("ab", "ab".Truncate(3));
            Assert.Equal("ef", "abcdef".Right(2));
            Assert.Equal("ab", "ab".Right(5));
            Assert.Equal("", ((string)null).Right(2));
            Assert.Equal("ab", "abcdef".Left(2));
            Assert.Equal("ab", "ab".Left(5));
            Assert.Equal("", ((string)null).Left(2));
            Assert.Equal("bcd", "abcdef".Mid(1, 3));
            // A start past the end still gives text: the test expects the first two characters.
            Assert.Equal("ab", "abc".Mid(5, 2));
        }

        [Fact]
        public void MarkersSelectTheTextBetweenThem()
        {
            // Mid gives only the text strictly between the markers, and an empty string when
            // either marker is missing or the closing one comes first.
            Assert.Equal("b", "a[b]c".Mid("[", "]"));
            Assert.Equal("", "a[bc".Mid("[", "]"));
            Assert.Equal("", "a]b[c".Mid("[", "]"));
            // Between keeps the opening marker and runs to the closing one, or to the end when no
            // closing marker follows. With no opening marker it starts at the closing one, and
            // with neither marker it gives an empty string.
            Assert.Equal("[b", "a[b]c".Between("[", "]"));
            Assert.Equal("[bc", "a[bc".Between("[", "]"));
            Assert.Equal("[c", "a]b[c".Between("[", "]"));
            Assert.Equal("]c", "ab]c".Between("[", "]"));
            Assert.Equal("", "abc".Between("[", "]"));
        }
    }
}
