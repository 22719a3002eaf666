using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ProjectInvXML;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P_DorreTra_Data.Tests
{
    // Against the SQL Server stand-in and the database that stubs/start starts.
    public class DatabaseTests
    {
        const string Server = "localhost,1433", Database = "dorretra", User = "dorretra", Password = "dorretra";
        static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly Lib lib = new Lib();

        public DatabaseTests()
        {
            // xUnit builds a new instance for each test, so these static connection settings are
            // set again before every test.
            Sql.gServerName = Server;
            Sql.gDBaseName = Database;
            Sql.gServerUserID = User;
            Sql.gServerUserPWD = Password;
        }

        // Runs the program as a user would, with no display; gives what it wrote to ErrLogFile.txt.
        static string Run(params string[] args)
        {
            string log = Path.Combine(dir, "ErrLog", "ErrLogFile.txt");
            // The old log is deleted first, so the text returned belongs only to this run.
            if (File.Exists(log)) File.Delete(log);
            // Each argument is wrapped in quotes so that empty ones keep their place: Run("a", "",
            // "b") passes three arguments, which the refusal test needs for its empty server name.
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "P_DorreTra_Data.exe") + " \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false };
            start.EnvironmentVariables.Remove("DISPLAY");
            Process.Start(start).WaitForExit();
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void ExportWritesTheInvoiceAsXml()
        {
            // The tables are emptied first so the export sees only the rows inserted below.
            foreach (var table in new[] { "Salepurchase1", "SalePurchase2", "Acm", "item" }) lib.ExecuteQuery("delete from " + table);
            lib.ExecuteQuery(@"insert into Acm values (7, 1, 'Asha Rao & Sons', '9876543210', null, 'asha@example.com');
                insert into item values (11, 'Tea 250g', '8901234567890'), (12, 'Sugar 1kg', null);
                insert into Salepurchase1 values ('SB1', 'SB', 1001, '2024-01-05', 7, 1, 0, 240);
                insert into SalePurchase2 values ('SB1', 1001, '2024-01-05', 11, 2, 1, 50, 10, 'B1'), ('SB1', 1001, '2024-01-05', 12, 3, 1, 50, 0, null)");
            string xml = Path.Combine(dir, "InvFile", "Out", "SB_1001.xml");
            if (File.Exists(xml)) File.Delete(xml);

            // The test expects the output folder argument, Out, and the type and number to give
            // InvFile/Out/SB_1001.xml.
            Run(Server, Database, User, Password, "2024-01-05", "SB", "1001", "xml", "Out");

            // Each line value is qty times rate, 2 × 50 and 3 × 50, and these sum to the 250.00
            // gross amount. Item 12's null sku and null batch come out as a single preserved
            // space.
            Assert.Equal(@"<?xml version=""1.0"" encoding=""UTF-8""?><root><transaction><type>regular</type><customer><mobile>9876543210</mobile><external_id>7</external_id><email>asha@example.com</email><firstname>Asha Rao &amp; Sons</firstname></customer><number>1001</number><amount>240.00</amount><gross_amount>250.00</gross_amount><discount>10.00</discount><cashier_id> </cashier_id><line_items>
  <line_item>
    <qty>2.000</qty>
    <serial>1</serial>
    <sku>8901234567890</sku>
    <item_code>11</item_code>
    <batch_code>B1</batch_code>
    <description>Tea 250g</description>
    <rate>50.00</rate>
    <discount>0</discount>
    <value>100.00</value>
    <amount>100.00</amount>
  </line_item>
  <line_item>
    <qty>3.000</qty>
    <serial>2</serial>
    <sku xml:space=""preserve""> </sku>
    <item_code>12</item_code>
    <batch_code xml:space=""preserve""> </batch_code>
    <description>Sugar 1kg</description>
    <rate>50.00</rate>
    <discount>0</discount>
    <value>150.00</value>
    <amount>150.00</amount>
  </line_item>
</line_items></transaction></root>", File.ReadAllText(xml));
        }

        [Fact]
        public void RefusalsAreLoggedAndWriteNoXml()
        {
            // Each run passes one bad value (an empty server, a wrong password or an empty date)
            // and must log its own message.
            Assert.Contains("Database Server Name not specified.", Run("", Database, User, Password, "2024-01-05", "SB", "1001", "xml", "Refused"));
            Assert.Contains("Database connectivity not establish.Please check details.", Run(Server, Database, User, "wrong", "2024-01-05", "SB", "1001", "xml", "Refused"));
            Assert.Contains("Invoice Details are Missing.", Run(Server, Database, User, Password, "", "SB", "1001", "xml", "Refused"));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "InvFile", "Refused")));
        }

        [Fact]
        public void LibWritesRowsAndReadsThemBack()
        {
            // The table is dropped first so the create does not meet a table left by an earlier
            // run.
            lib.DropTable("lib_rows");
            Assert.True(lib.ExecuteQuery("create table lib_rows (id int, name varchar(20), made date)"));
            lib.ExecuteQuery("insert into lib_rows values (1, 'tea', '2024-01-05'), (2, 'sugar', '2024-02-10')");

            var rows = lib.ExecuteDataTable("select id, name from lib_rows order by id").Rows.Cast<DataRow>();
            Assert.Equal(new object[] { 1, "tea", 2, "sugar" }, rows.SelectMany(r => r.ItemArray));
            Assert.Equal("sugar", lib.ExecuteCmd("select name from lib_rows where id = 2").Tables[0].Rows[0]["name"]);
            using (var reader = lib.ExecuteDataReader("select name from lib_rows order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("tea", reader.GetString(0));
            }
            Assert.Equal("tea", lib.ExecuteScalar("select name from lib_rows where id = 1"));
            // ExecuteScalar gives text: the int 2 comes back as "2", and a null comes back as an
            // empty string.
            Assert.Equal("2", lib.ExecuteScalar("select id from lib_rows where id = 2"));
            Assert.Equal("", lib.ExecuteScalar("select cast(null as varchar(5))"));
            // GetDate formats 2024-02-10 as 10-Feb-2024 and gives an empty string for null.
            Assert.Equal("10-Feb-2024", lib.GetDate("select made from lib_rows where id = 2"));
            Assert.Equal("", lib.GetDate("select cast(null as date)"));
            Assert.Equal(2, lib.RecordCount("select count(*) from lib_rows"));
        }

        [Fact]
        public void DroppedTableIsGoneAndBadStatementThrows()
        {
            lib.ExecuteQuery("create table lib_gone (id int)");
            lib.DropTable("lib_gone");
            // The PostgreSQL error for the dropped table reaches the client as a SQL Server error,
            // which SqlClient raises as SqlException.
            Assert.Throws<SqlException>(() => lib.ExecuteDataTable("select * from lib_gone"));
        }

        [Fact]
        public void ProcedureReturnsRowsOfItsParameters()
        {
            lib.ExecuteQuery(@"create or replace function lib_series(upto int, label varchar) returns table (n int, tag text)
                as $$ select g, label || g from generate_series(1, upto) g $$ language sql");

            var ds = lib.ExecuteProc("lib_series", new[] { new SqlParameter("@upto", 2), new SqlParameter("@label", "no.") });

            Assert.Equal(new object[] { 1, "no.1", 2, "no.2" }, ds.Tables[0].Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void TransactionKeepsRowsOnlyWhenCommitted()
        {
            lib.DropTable("lib_trn");
            lib.ExecuteQuery("create table lib_trn (id int)");
            // Connect opens lib.con, which BeginTransaction needs. Rollback runs first and leaves
            // the table empty, so the committed pass ends with exactly one row.
            lib.Connect();
            foreach (bool commit in new[] { false, true })
            {
                SqlTransaction trn = lib.con.BeginTransaction();
                Assert.True(lib.ExecuteQuery("insert into lib_trn values (1)", ref trn));
                // The ref overload counts inside the open transaction, so it sees the uncommitted
                // row.
                Assert.Equal(1, lib.RecordCount("select count(*) from lib_trn", ref trn));
                if (commit) trn.Commit(); else trn.Rollback();
                Assert.Equal(commit ? 1 : 0, lib.RecordCount("select count(*) from lib_trn"));
            }
        }

        [Fact]
        public void BulkInsertCopiesTheColumnsTheTableHas()
        {
            lib.DropTable("lib_bulk");
            lib.ExecuteQuery("create table lib_bulk (id int, name varchar(20), price decimal(18,2))");
            var dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("price", typeof(decimal));
            // lib_bulk has no extra column, and the test expects that column to be left out rather
            // than the copy failing.
            dt.Columns.Add("extra", typeof(string));
            dt.Rows.Add(1, "tea", 2.5m, "x");
            dt.Rows.Add(2, DBNull.Value, 3m, "y");

            lib.SqlBulkInsert(dt, "lib_bulk", "select * from lib_bulk");

            var rows = lib.ExecuteDataTable("select id, name, price from lib_bulk order by id").Rows.Cast<DataRow>();
            // price is declared decimal(18,2), so 2.5 and 3 come back with scale 2, as 2.50 and
            // 3.00.
            Assert.Equal(new object[] { 1, "tea", 2.50m, 2, DBNull.Value, 3.00m }, rows.SelectMany(r => r.ItemArray));
        }
    }
}
