/*
 * Exports one sales invoice from SQL Server as an XML file. Main prepares the InvFile output root
 * and the shared Lib. The constructor copies the command-line arguments into the static Sql
 * settings and into static invoice-key fields, checks them, and connects. InvToXML then reads
 * those fields to run a header query and a line-item query, and writes the combined XML to a file
 * named after the type and number. Validation failures log through Lib and end the process with
 * Environment.Exit(0). InvToXML always ends the process from its finally block.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Xml.Linq;
using System.IO;

namespace ProjectInvXML
{
    class Program
    {
        /// <summary>
        /// Set once by the constructor and read by InvToXML. mvdt is args[4] reformatted (or
        /// empty), mvtype is matched against Trntype, mvno against vno, mFileType selects the
        /// output format, and mAcno receives the header's external_id.
        /// </summary>
        static string mvdt, mvtype, mvno, mAcno, mFileType;
        /// <summary>
        /// Main sets this to StartupPath\InvFile\ and the constructor appends args[8] as a
        /// subfolder, so the output path depends on both steps running in that order.
        /// </summary>
        static string mDir;
        /// <summary>
        /// The parsed date argument is rewritten in this day, month-abbreviation, year form before
        /// it is spliced into both queries' WHERE clauses.
        /// </summary>
        const string dtFormat = "dd-MMM-yyyy";
        static ILib lib;
        static void Main(string[] args)
        {
            mDir = Application.StartupPath + "\\InvFile\\";
            if (!Directory.Exists(mDir)) Directory.CreateDirectory(mDir);
            // Created before the constructor runs because every check in it logs through lib and
            // Connect lives on it.
            lib = new Lib();
            new Program(args);
        }

        /// <summary>
        /// Expects at least nine arguments, in this order: server, database, user, password, date,
        /// type, number, file type, subfolder. Fewer arguments throw IndexOutOfRangeException
        /// before anything is logged.
        /// </summary>
        public Program(string[] args)
        {
            Sql.gServerName = args[0];
            Sql.gDBaseName = args[1];
            Sql.gServerUserID = args[2];
            Sql.gServerUserPWD = args[3];
            // An empty argument stays empty so the check below catches it. A non-empty value that
            // DateTime.Parse rejects throws FormatException, which nothing here catches.
            mvdt = args[4] == "" ? "" : DateTime.Parse(args[4]).ToString(dtFormat);
            mvtype = args[5];
            mvno = args[6];
            mFileType = args[7];
            mDir = mDir + args[8] + "\\";
            if (!Directory.Exists(mDir)) Directory.CreateDirectory(mDir);
            if ((Sql.gServerName == "") || (Sql.gDBaseName == ""))
            {
                lib.WriteErroLog("Database Server Name not specified.");
                Environment.Exit(0);
            }
            if (Sql.gServerUserID.Trim() == "")
            {
                lib.WriteErroLog("Database Server Details not specified.");
                Environment.Exit(0);
            }
            // A password made only of whitespace is sent as empty.
            if (Sql.gServerUserPWD.Trim() == "") Sql.gServerUserPWD = "";
            // Connect builds its connection string from the Sql values assigned above, so they
            // must be set first.
            if (!lib.Connect())
            {
                lib.WriteErroLog("Database connectivity not establish.Please check details.");
                Environment.Exit(0);
            }

            if (mvdt == "" || mvno == "" || mvtype == "")
            {
                lib.WriteErroLog("Invoice Details are Missing.");
                MessageBox.Show("Invoice Details are Missing.", "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);
            }

            // The comparison ignores case. Any other value only shows a message and Main then
            // returns normally.
            if (mFileType.ToLower() == "xml") InvToXML();
            else MessageBox.Show("Method not Found.");


        }
        private void InvToXML()
        {
            string qrslt = "";
            string xmlslt = "";
            string xmlslt1 = @"<?xml version=""1.0"" encoding=""UTF-8""?><root><transaction>";
            string vt = "";
            DataTable dt = new DataTable();

            try
            {
                // Header query. Trntype SB maps to regular and SR to return. Mobile takes
                // Contact1Mobile when it has at least 10 characters, otherwise Contact2Mobile,
                // otherwise a space. For non-SB types, number is mRefvno when positive. Example
                // with Ntrate 100, Unit 1, Qty 2, Dis 10: GAmt = 200.00 and dis = 20.00. GAmt
                // rounds each line before summing, while dis rounds the sum. Single quotes are
                // doubled so the values stay inside the SQL literals.
                qrslt = string.Format(@"select s1.Vtyp,case when s1.Trntype='SB' then 'regular' when s1.Trntype='SR' then 'return' else ' ' end as [type]
                    ,case when isnull(a.Contact1Mobile,'')<>'' and len(isnull(a.Contact1Mobile,''))>=10 then a.Contact1Mobile 
                    when isnull(a.Contact2Mobile,'')<>'' then a.Contact2Mobile else ' ' end as [mobile],convert(nvarchar,a.code) as external_id
                    ,isnull(a.EMail,' ') as [email],a.Name as [firstname]
                    ,case when s1.Trntype='SB' then s1.Vno else (case when isnull(s1.mRefvno,0)>0 then s1.mRefvno else s1.Vno End) end as [number]
                    ,sum(convert(decimal(18,2),(s2.Ntrate/s2.Unit)*s2.Qty)) as [GAmt],convert(decimal(18,2),s1.Amt) as [amount]
                    ,convert(decimal(18,2),sum((s2.Ntrate/s2.Unit)*s2.Qty*s2.Dis/100)) as [dis]
                    ,' ' as cashier_id  from Salepurchase1 s1 with(nolock) 
                    inner join SalePurchase2 s2 with(nolock) on (s1.vdt=s2.vdt and s1.vtyp=s2.Vtype and s1.vno=s2.vno)
                    inner join Acm a with(nolock) on s1.Acno=a.code and s1.slcd=a.slcd 
                    where a.Code>0 and s1.vdt='{0}' and s1.Trntype='{1}' and s1.vno='{2}' 
                    group by s1.Vtyp,s1.Trntype,a.Contact1Mobile,a.Contact2Mobile,a.code,a.Name,a.email,s1.vno,s1.vdt,s1.vtyp,s1.mRefVno,s1.Amt ", mvdt, mvtype.Replace("'", "''"), mvno.Replace("'", "''"));

                dt = lib.ExecuteDataTable(qrslt);
                if (dt.Rows.Count > 0)
                {
                    // The line table is keyed on Vtype, so the header's Vtyp is carried into the
                    // second query instead of the Trntype argument.
                    vt = dt.Rows[0]["Vtyp"].ToString();
                    mAcno = dt.Rows[0]["external_id"].ToString();
                    // Mobile, email and firstname are wrapped in XText so that ToString escapes
                    // characters such as & and <. The other values are concatenated as they come
                    // from the row.
                    xmlslt1 = xmlslt1 + "<type>" + dt.Rows[0]["type"].ToString() + "</type><customer><mobile>" + new XText(dt.Rows[0]["mobile"].ToString()) + "</mobile><external_id>" + dt.Rows[0]["external_id"].ToString() + "</external_id><email>" +
                        new XText(dt.Rows[0]["email"].ToString()) + "</email><firstname>" + new XText(dt.Rows[0]["firstname"].ToString()) + "</firstname></customer><number>" + dt.Rows[0]["number"].ToString() + "</number><amount>" + dt.Rows[0]["amount"].ToString() +
                        "</amount><gross_amount>" + dt.Rows[0]["GAmt"].ToString() + "</gross_amount><discount>" + dt.Rows[0]["dis"].ToString() + "</discount><cashier_id> </cashier_id>";
                    dt.Dispose();
                    // Line query. Serial numbers rows 1, 2, 3… in item-code order. Qty and rate
                    // are made positive, value and amount use the same formula, and discount is
                    // fixed at 0.
                    qrslt = string.Format(@"select ABS(s2.qty) as [qty],ROW_NUMBER() over (order by s2.itemc) as serial,isnull(i.Barcode,' ') as [sku]
                        ,i.Code as [item_code],isnull(s2.Batch,' ') as [batch_code],i.Name as [description]
                        ,ABS(s2.Ntrate) as [rate],0 as [discount],convert(decimal(18,2),((s2.Ntrate/s2.Unit)*s2.Qty)) as [value]
                        ,convert(decimal(18,2),((s2.Ntrate/s2.Unit)*s2.Qty)) as [amount] from SalePurchase2 s2 with(nolock) 
                        inner join item i with(nolock) on s2.itemc=i.Code where s2.vdt='{0}' and s2.Vtype='{1}'
                        and s2.vno='{2}' order by s2.itemc", mvdt, vt.Replace("'", "''"), mvno.Replace("'", "''"));
                    dt = lib.ExecuteDataTable(qrslt);
                    if (dt.Rows.Count > 0)
                    {
                        // WriteXml uses TableName as each row's element name, producing one
                        // line_item element per row.
                        dt.TableName = "line_item";

                        using (StringWriter sw = new StringWriter())
                        {
                            // A DataTable outside any DataSet is written under a DocumentElement
                            // root, which is renamed below. Columns holding DBNull produce no
                            // element, which is why the query replaces nulls with spaces.
                            dt.WriteXml(sw);
                            xmlslt = sw.ToString();
                        }
                        XDocument doc = XDocument.Parse(xmlslt);
                        doc.Element("DocumentElement").Name = "line_items";
                        xmlslt1 = xmlslt1 + doc.Element("line_items").ToString() + "</transaction></root>";
                        // Overwrites any earlier export with the same type and number. The name
                        // uses the raw mvtype argument, not Vtyp.
                        File.WriteAllText(string.Format("{0}{1}_{2}.xml", mDir, mvtype, mvno), xmlslt1);
                    }
                    else
                    {
                        // This runs only when the header matched but no lines did. When the header
                        // finds nothing, no message is logged and the finally block simply exits.
                        qrslt = string.Format("Invoice Details Not Found.{3}Inv. No. :{0}, Type :{1}, Date :{2} ", mvno, mvtype, mvdt, Environment.NewLine);
                        lib.WriteErroLog(qrslt);
                        MessageBox.Show(qrslt, "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                }

                dt.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "DorreTra");
                lib.WriteErroLog(ex);
            }
            finally
            {
                // Dispose may be called more than once. Exit(0) here ends the process even after
                // the catch has reported an exception.
                dt.Dispose();
                Environment.Exit(0);
            }
        }


    }
}
