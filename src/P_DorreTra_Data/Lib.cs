/*
 * Lib pairs Sqlf's connection and query methods with the ILib logging and DataTable helpers, and
 * the file also holds string extension methods. The log writers put files in an ErrLog folder
 * under the application base directory. Each entry is headed by the calling method's name, taken
 * from stack frame 1. Errors raised inside their try blocks are swallowed. DropTable and
 * AlterDataType send SQL through Sqlf.ExecuteQuery, which closes the instance's connection after
 * each command.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using System.Diagnostics;

namespace ProjectInvXML
{
    public class Lib : Sqlf, ILib
    {
        public int gInterval = 1;
        private const int BufferSize = 16384;
        public string mConnString = "";
        /// <summary>
        /// This log folder is separate from Program's output folder. Trim applies to the base
        /// directory before ErrLog is appended.
        /// </summary>
        public string mDir = AppDomain.CurrentDomain.BaseDirectory.Trim() + "\\ErrLog";
        public string mStrResponse = "";
        public int mStatusCode = 400;

        /// <summary>
        /// Appends to ErrLogFileEx.txt, apart from the string overload's file. Only ex.Message is
        /// recorded, not the exception's stack trace. Frame 1 is this method's caller; for example,
        /// Connect when it logs a SqlException.
        /// </summary>
        public void WriteErroLog(Exception ex)
        {
            try
            {
                // create directory if not found...
                if (!Directory.Exists(mDir))
                {
                    Directory.CreateDirectory(mDir);
                }

                StreamWriter LogFile;
                StackTrace stackTrace = new StackTrace();           // get call stack


                // The true argument opens the file for appending, so entries accumulate across
                // runs.
                LogFile = new StreamWriter(mDir + "\\ErrLogFileEx.txt", true);
                LogFile.WriteLine(stackTrace.GetFrame(1).GetMethod().Name
                    + " \n\t " + DateTime.Now + " : " + "\n\t" + ex.Message.Trim() +
                    Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                LogFile.Flush();
                LogFile.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Program's messages land here. A blank file name selects ErrLogFile.txt. A null one
        /// throws inside the try, the exception is swallowed, and nothing is written.
        /// </summary>
        public void WriteErroLog(string message, string lFileName = "")
        {

            // this code snippet get previous method / function name

            StreamWriter LogFile;
            StackTrace stackTrace = new StackTrace();           // get call stack

            try
            {
                // create directory if not found...
                if (!Directory.Exists(mDir))
                {
                    Directory.CreateDirectory(mDir);
                }

                if (lFileName.Trim() == "") lFileName = "ErrLogFile.txt";
                LogFile = new StreamWriter(mDir + "\\" + lFileName, true);
                LogFile.WriteLine(stackTrace.GetFrame(1).GetMethod().Name
                    + " \n\t " + DateTime.Now + " : " + "\n\t" + message.Trim() +
                    Environment.NewLine + "\n--------------------------------------------------------------------------------\n");
                LogFile.Flush();
                LogFile.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes and rewrites the file, so it holds only the latest message, with the caller's
        /// name but no timestamp. A non-blank lFileName is taken relative to mDir.
        /// </summary>
        public void CreateErroLog(string message, string lFileName = "")
        {

            // this code snippet get previous method / function name            
            StackTrace stackTrace = new StackTrace();           // get call stack

            try
            {
                // create directory if not found...
                if (!Directory.Exists(mDir))
                {
                    Directory.CreateDirectory(mDir);
                }

                if (lFileName.Trim() == "") lFileName = mDir + "\\ErrLogFile.txt"; else lFileName = mDir + "\\" + lFileName;

                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }

                System.IO.File.WriteAllText(lFileName, stackTrace.GetFrame(1).GetMethod().Name + " \n\t " + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any error, such as a missing table, is swallowed, so the caller cannot tell whether the
        /// table was dropped.
        /// </summary>
        public void DropTable(string ltableName)
        {
            try
            { ExecuteQuery("drop table " + ltableName); }
            catch { }
        }

        /// <summary>
        /// Clone copies the schema without rows. Column types can only be changed while the table
        /// is empty, so every column is retyped to string first. ImportRow then converts each
        /// value, for example int 5 to "5".
        /// </summary>
        public System.Data.DataTable ConvertOfString(System.Data.DataTable dt)
        {
            System.Data.DataTable newDataTable = dt.Clone();
            for (int i = 0; i < newDataTable.Columns.Count; i++)
            {
                if (newDataTable.Columns[i].DataType != typeof(string))
                    newDataTable.Columns[i].DataType = typeof(string);
            }

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                newDataTable.ImportRow(dr);
            }
            return newDataTable;
        }

        /// <summary>
        /// Changes dt in place and returns the same instance. Only columns already typed string are
        /// touched, with DBNull replaced by "".
        /// </summary>
        public System.Data.DataTable ConvertNullToString(System.Data.DataTable dt)
        {
            var list = dt.Columns.Cast<System.Data.DataColumn>().Where(x => x.DataType == typeof(string)).Select(x => x.ColumnName).ToList();

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                foreach (var i in list)
                    dr[i] = dr[i] == DBNull.Value ? "" : dr[i].ToString();
            }

            return dt;
        }

        /// <summary>
        /// Builds T-SQL that, for each column of lTable whose system type is oldType, appends an
        /// ALTER COLUMN to newType while keeping its nullability, then prints and runs the batch.
        /// Example: Item, varchar, nvarchar(100) gives "ALTER TABLE Item ALTER COLUMN Name
        /// nvarchar(100) NULL;". Null arguments become empty strings, and single quotes are doubled
        /// so they stay inside the literals.
        /// </summary>
        public void AlterDataType(string lTable, string oldType, string newType)
        {
            string stQuery = @"declare @Sql nvarchar(max)=N'';
                            select @Sql+='ALTER TABLE ' + OBJECT_NAME(o.object_id) +
                            ' ALTER COLUMN ' + c.name + ' " + (newType ?? "").Replace("'", "''") + @" ' + CASE WHEN c.is_nullable = 0 THEN 'NOT NULL;' ELSE 'NULL;' END
                            from sys.objects o inner join sys.columns c on o.object_id = c.object_id                            
                            inner join sys.types t on c.system_type_id = t.system_type_id
                            where o.object_id=object_id('" + (lTable ?? "").Replace("'", "''") + "')  and t.name='" + (oldType ?? "").Replace("'", "''") + @"';
                            Print @Sql; Exec Sp_executesql @Sql;
                            ";

            ExecuteQuery(stQuery);
        }
    }


    /// <summary>
    /// Extension methods in which a null source is treated as empty, except in Mid(string, string,
    /// string).
    /// </summary>
    public static class stringtxt
    {
        /// <summary>
        /// For example, "abcdef" with 3 gives "abc". A negative maxLength reaches Substring and
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Truncate(this string str, int maxLength)
        {
            str = str ?? string.Empty;
            return str.Length <= maxLength ? str : str.Substring(0, maxLength);
        }

        /// <summary>
        /// "abcdef" with 2 starts at 6 − min(6, 2) = 4 and gives "ef". A length larger than the
        /// string returns the whole string.
        /// </summary>
        public static string Right(this string str, int length)
        {
            str = str ?? string.Empty;
            return str.Substring(str.Length - Math.Min(str.Length, length));
        }

        public static string Left(this string str, int length)
        {
            str = str ?? string.Empty;
            return str.Substring(0, Math.Min(length, str.Length));
        }

        /// <summary>
        /// "abcdef" with 2 and 3 gives "cde". A start past the end falls back to the leading
        /// characters, so "abc" with 5 and 2 gives "ab". A start equal to the length gives "".
        /// </summary>
        public static string Mid(this string str, int startIndex, int length)
        {
            str = str ?? string.Empty;

            if (startIndex > str.Length)
                return str.Substring(0, Math.Min(length, str.Length));
            else
                return str.Substring(startIndex, Math.Min(length, str.Length - startIndex));
        }


        /// <summary>
        /// Returns the text between the first strStart and the next strEnd after it. "[a]b]" with
        /// "[" and "]" gives "a". When either marker is absent, the result is "".
        /// </summary>
        public static string Mid(this string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                int End = strSource.IndexOf(strEnd, Start);
                return End < 0 ? "" : strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }

        }

        /// <summary>
        /// Unlike Mid, the result keeps strStart and drops strEnd: "x[ab]y" gives "[ab". If strEnd
        /// does not follow strStart, the rest from strStart is returned. If only strEnd occurs, the
        /// text from strEnd onward is returned.
        /// </summary>
        public static string Between(this string strSource, string strStart, string strEnd)
        {
            strSource = strSource ?? string.Empty;

            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start = strSource.IndexOf(strStart);
                int End = strSource.IndexOf(strEnd, Start);
                return End < 0 ? strSource.Substring(Start) : strSource.Substring(Start, End - Start);
            }
            else if (strSource.Contains(strStart))
            {
                return strSource.Substring(strSource.IndexOf(strStart));

            }
            else if (strSource.Contains(strEnd))
            {
                return strSource.Substring(strSource.IndexOf(strEnd));
            }

            else
            {
                return "";
            }

        }
    }
}
