/*
 * Sqlf wraps one SqlConnection per instance for text commands, stored procedures, scalar queries
 * and bulk copy, and ILib declares the combined surface that Lib exposes. Each query method first
 * calls Connect when the connection is closed, and Connect rebuilds the connection string from the
 * static Sql settings every time. ExecuteQuery(string), ExecuteProc, ExecuteCmd and
 * ExecuteDataTable close the connection afterwards, while the other query methods leave it open. A
 * SqlException during Connect is logged by a static Lib and turned into false. Because the query
 * methods ignore that result, the failure surfaces later when the command executes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace ProjectInvXML
{
    /// <summary>
    /// Program relies on Connect, ExecuteDataTable and both WriteErroLog overloads through this
    /// interface.
    /// </summary>
    public interface ILib
    {
        bool Connect();

        bool ExecuteQuery(string sql);

        bool ExecuteQuery(string lstr, ref SqlTransaction lTrn, long lRecordsAffected = 0);
        int RecordCount(string str, ref SqlTransaction lTrn);

        DataSet ExecuteProc(string CommText, SqlParameter[] SqlParam);

        string GetDate(string str);

        string ExecuteScalar(string str);

        int RecordCount(string str);

        DataSet ExecuteCmd(string sql);

        SqlDataReader ExecuteDataReader(string Sql);

        DataTable ExecuteDataTable(string sql);

        void WriteErroLog(Exception ex);

        void WriteErroLog(string message, string lFileName = "");

        void CreateErroLog(string message, string lFileName = "");

        void DropTable(string ltableName);

        DataTable ConvertOfString(DataTable dt);

        DataTable ConvertNullToString(DataTable dt);

        void AlterDataType(string lTable, string oldType, string newType);

    }

    public abstract class Sqlf
    {

        /// <summary>
        /// Shared by every method of the instance. MultipleActiveResultSets in the connection
        /// string lets a reader stay open while other commands run on it.
        /// </summary>
        public SqlConnection con = new System.Data.SqlClient.SqlConnection();

        static ILib lib;

        /// <summary>
        /// Runs once, before the first Sqlf or Lib is used. The logger is a separate Lib, so it has
        /// its own connection, distinct from the instance doing the queries.
        /// </summary>
        static Sqlf()
        {
            lib = new Lib();
        }

        public bool Connect()
        {
            try
            {
                // The string is rebuilt on every call, so changes to the Sql settings take effect
                // at the next connect. The values are concatenated as given.
                con.ConnectionString = "Data Source= " + Sql.gServerName + ";Initial Catalog= " + Sql.gDBaseName + ";Persist Security Info=True;User ID=" + Sql.gServerUserID + ";password = " + Sql.gServerUserPWD + ";MultipleActiveResultSets=True";

                if (con.State == System.Data.ConnectionState.Closed) con.Open();
                return true;
            }
            catch (SqlException ex)
            {
                lib.WriteErroLog(ex);
                if (con.State == System.Data.ConnectionState.Open) con.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns true or throws. The timeout is 600 seconds. The connection is closed after
        /// success but left as it is when ExecuteNonQuery throws.
        /// </summary>
        public bool ExecuteQuery(string strquery)
        {
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandTimeout = 600;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                con.Close();
                return true;
            }
        }

        /// <summary>
        /// The command joins lTrn, which must belong to con, and the connection stays open so the
        /// transaction can continue. lRecordsAffected is passed by value, so the caller never sees
        /// the count. The result is true only when rows changed; statements that report −1, such as
        /// DDL, give false.
        /// </summary>
        public bool ExecuteQuery(string strquery, ref SqlTransaction lTrn, long lRecordsAffected = 0)
        {
            bool lstatus = false;
            if (con.State == System.Data.ConnectionState.Closed) Connect();
            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con, lTrn))
            {
                cmd.CommandTimeout = 400;
                lRecordsAffected = cmd.ExecuteNonQuery();
                lstatus = (lRecordsAffected > 0 ? true : false);
            }
            return lstatus;
        }

        /// <summary>
        /// The first column of the first row is unboxed to int, so a null result or a bigint result
        /// throws.
        /// </summary>
        public int RecordCount(string strquery, ref SqlTransaction lTrn)
        {
            int icnt = 0;
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con, lTrn))
            {
                cmd.CommandTimeout = 200;
                icnt = (int)cmd.ExecuteScalar();
            }
            return icnt;
        }

        /// <summary>
        /// Each result set fills its own table in the returned DataSet. The command keeps the
        /// default timeout.
        /// </summary>
        public DataSet ExecuteProc(string CommText, SqlParameter[] SqlParam)
        {
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new SqlCommand())
            {
                cmd.Connection = con;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = CommText;
                cmd.Parameters.AddRange(SqlParam);
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                ds.Clear();
                adp.Fill(ds);
                con.Close();

                return ds;
            }
        }

        /// <summary>
        /// The first value is parsed from its string form and returned as dd-MMM-yyyy. Null or
        /// DBNull gives "".
        /// </summary>
        public string GetDate(string strquery)
        {
            string dt = "";
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandTimeout = 200;
                var getdt = cmd.ExecuteScalar();
                dt = getdt == null || getdt == DBNull.Value ? "" : DateTime.Parse(getdt.ToString()).ToString("dd-MMM-yyyy");

            }
            return dt ?? "";
        }

        /// <summary>
        /// Convert.ToString turns both null and DBNull into "", so an empty string also means no
        /// row.
        /// </summary>
        public string ExecuteScalar(string strquery)
        {
            string dt = "";
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandTimeout = 200;
                dt = Convert.ToString(cmd.ExecuteScalar());
            }
            return dt ?? "";
        }

        public int RecordCount(string strquery)
        {
            int icnt = 0;
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandTimeout = 200;
                icnt = (int)cmd.ExecuteScalar();
            }
            return icnt;
        }

        /// <summary>
        /// Multiple result sets arrive as tables named Table, Table1 and so on.
        /// </summary>
        public DataSet ExecuteCmd(string strquery)
        {
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                using (var adp = new System.Data.SqlClient.SqlDataAdapter(cmd))
                {
                    var ds = new DataSet();
                    ds.Clear();
                    adp.Fill(ds);
                    con.Close();
                    return ds;
                }
            }

        }

        /// <summary>
        /// The caller owns the returned reader and must close it. Disposing the command here does
        /// not close the reader, and the connection stays open.
        /// </summary>
        public SqlDataReader ExecuteDataReader(string strquery)
        {
            if (con.State == System.Data.ConnectionState.Closed) Connect();
            using (var cmd = new System.Data.SqlClient.SqlCommand(strquery, con))
            {
                cmd.CommandTimeout = 200;
                SqlDataReader dr = cmd.ExecuteReader();

                return dr;
            }
        }

        /// <summary>
        /// Program calls this twice, and each call reopens the connection, because Close runs after
        /// every fill.
        /// </summary>
        public DataTable ExecuteDataTable(string strquery)
        {
            if (con.State == System.Data.ConnectionState.Closed) Connect();
            using (var adp = new System.Data.SqlClient.SqlDataAdapter(strquery, con))
            {
                var dt = new DataTable();
                adp.Fill(dt);
                con.Close();
                return dt;

            }
        }

        /// <summary>
        /// strquery should return the destination's columns, for example a zero-row select. Source
        /// columns whose names occur there are mapped by name, and the rest are not copied.
        /// </summary>
        public void SqlBulkInsert(DataTable ldt, string lTableName, string strquery)
        {
            var dtSqlTable = ExecuteDataTable(strquery);
            //list all cols in destination table
            if (con.State == System.Data.ConnectionState.Closed) Connect();

            // ExecuteDataTable closed the connection above, so it has to be reopened before the
            // bulk copy.
            using (var copy = new System.Data.SqlClient.SqlBulkCopy(con))
            {

                for (int i = 0; i < ldt.Columns.Count; i++)
                {
                    string listcol = ldt.Columns[i].ToString();

                    if (dtSqlTable.Columns.Contains(listcol))
                    {
                        var i1 = dtSqlTable.Columns.IndexOf(listcol);
                        var col1 = dtSqlTable.Columns[i1].ToString();
                        copy.ColumnMappings.Add(col1, col1);
                    }
                }
                copy.DestinationTableName = lTableName;
                copy.WriteToServer(ldt);
            }
        }
    }
}
