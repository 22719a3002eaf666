// SQL Server stand-in for P_DorreTra_Data on machines without SQL Server: a small TDS server that takes
// SqlClient's logins and requests on 127.0.0.1 and hands the work to PostgreSQL through Npgsql.
// Usage: SqlServer [port] (default 1433); PostgreSQL is at PGHOST:PGPORT (default localhost:5432).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Answers SqlClient on the loopback port with one thread and one unpooled PostgreSQL connection
// per client, and turns each batch, procedure call, bulk load and transaction request into
// PostgreSQL work. SQL Server would run the text as T-SQL; this stub applies a few regex rewrites
// in Rewrite and passes the rest to PostgreSQL as written.
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream()).Run()).Start();
}

class Session(Stream net)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly MemoryStream reply = new();
    BinaryWriter w;
    NpgsqlConnection pg;
    int packetSize = 4096;
    string bulkTable;

    public void Run()
    {
        w = new BinaryWriter(reply);
        try
        {
            while (true) Handle();
        }
        catch (IOException) { }
        finally { pg?.Dispose(); net.Dispose(); }
    }

    void Handle()
    {
        var message = new MemoryStream();
        var head = new byte[8];
        do
        {
            net.ReadExactly(head);
            var body = new byte[(head[2] << 8 | head[3]) - 8];
            net.ReadExactly(body);
            message.Write(body);
        } while ((head[1] & 1) == 0);
        message.Position = 0;
        var r = new BinaryReader(message);
        try
        {
            switch (head[0])
            {
                case 0x12: w.Write([0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0]); break;
                case 0x10: Login(r); break;
                case 1:
                    message.Position = r.ReadUInt32();
                    var sql = Rewrite(Encoding.Unicode.GetString(r.ReadBytes((int)(message.Length - message.Position))));
                    var bulk = Regex.Match(sql, @"^insert bulk (\S+?) ?\(|FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase);
                    if (bulk.Groups[1].Success) bulkTable = bulk.Groups[1].Value;
                    var table = bulk.Groups[2].Value;
                    Batch(bulk.Groups[1].Success ? ";" : bulk.Groups[2].Success ? $"select 0; select * from {table} limit 0; select attnum, attname, null, null::text"
                        + $" from pg_attribute where attrelid = '{table}'::regclass and attnum > 0 and not attisdropped order by attnum" : sql);
                    break;
                case 3: Rpc(r); break;
                case 6: Done(0xFD, 0x20, 0); break; // attention, which SqlBulkCopy sends when done
                case 7: BulkLoad(r); break;
                case 14:
                    message.Position = r.ReadUInt32();
                    int request = r.ReadUInt16(); // 5 begin, 7 commit, 8 rollback
                    new NpgsqlCommand(request == 5 ? "begin" : request == 7 ? "commit" : "rollback", pg).ExecuteNonQuery();
                    // Every begin reports the same transaction descriptor, 1, and commit and
                    // rollback name that same 1 as the old value, unlike SQL Server, which gives
                    // each transaction its own descriptor.
                    if (request == 5) EnvChange(8, BitConverter.GetBytes(1L), []);
                    else EnvChange((byte)(request + 2), [], BitConverter.GetBytes(1L));
                    Done(0xFD, 0, 0);
                    break;
            }
        }
        catch (Exception e)
        {
            Error(50000, 16, e is PostgresException p ? p.MessageText : e.Message);
            Done(0xFD, 2, 0);
        }
        Send();
    }

    void Send()
    {
        var data = reply.ToArray();
        reply.SetLength(0);
        for (int at = 0, id = 1; ; id++)
        {
            int n = Math.Min(packetSize - 8, data.Length - at);
            bool last = at + n == data.Length;
            net.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0]);
            net.Write(data, at, n);
            if (last) return;
            at += n;
        }
    }

    void Login(BinaryReader r)
    {
        r.BaseStream.Position = 8;
        packetSize = r.ReadInt32();
        byte[] Field(int at)
        {
            r.BaseStream.Position = at;
            int offset = r.ReadUInt16(), chars = r.ReadUInt16();
            r.BaseStream.Position = offset;
            return r.ReadBytes(chars * 2);
        }
        string user = Encoding.Unicode.GetString(Field(40)), db = Encoding.Unicode.GetString(Field(68));
        var password = Encoding.Unicode.GetString(Field(44).Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());
        pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost",
            Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
            Username = user, Password = password, Database = db, Pooling = false
        }.ConnectionString);
        try { pg.Open(); }
        catch (PostgresException e)
        {
            if (e.SqlState == "3D000") Error(4060, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.");
            else Error(18456, 14, $"Login failed for user '{user}'.");
            Done(0xFD, 2, 0);
            return;
        }
        EnvChange(1, Encoding.Unicode.GetBytes(db), [], 2);
        EnvChange(7, Collation, []);
        EnvChange(4, Encoding.Unicode.GetBytes(packetSize.ToString()), [], 2);
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * "PostgreSQL".Length));
        w.Write([1, 0x74, 0, 0, 4]);
        Text("PostgreSQL");
        w.Write([15, 0, 0, 0]);
        Done(0xFD, 0, 0);
    }

    void Batch(string sql, byte inProc = 0xFD, byte end = 0xFD)
    {
        using var rd = new NpgsqlCommand(sql, pg).ExecuteReader();
        do
        {
            if (rd.FieldCount > 0) Result(rd, inProc);
        } while (rd.NextResult());
        Done(end, (ushort)(rd.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(rd.RecordsAffected, 0));
    }

    void Result(NpgsqlDataReader rd, byte done)
    {
        var rows = new List<object[]>();
        for (var row = new object[rd.FieldCount]; rd.Read(); row = new object[rd.FieldCount])
        {
            rd.GetValues(row);
            rows.Add(row.Select(v => v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : v).ToArray());
        }
        var scale = new byte[rd.FieldCount];
        var tds = new byte[rd.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)rd.FieldCount);
        for (int i = 0; i < rd.FieldCount; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            var type = rd.GetFieldType(i) == typeof(DateOnly) ? TypeCode.DateTime : Type.GetTypeCode(rd.GetFieldType(i));
            // Every column goes out as one of six wire types: all integer widths share one integer
            // type, and any non-numeric, non-date type is sent as an 8000-byte Unicode string with
            // one fixed collation. Clients therefore never see the column's real type or declared
            // length, as SQL Server would give them.
            tds[i] = type switch
            {
                TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 => 0x26,
                TypeCode.Single or TypeCode.Double => 0x6D,
                TypeCode.Boolean => 0x68,
                TypeCode.DateTime => 0x6F,
                TypeCode.Decimal => 0x6A,
                _ => 0xE7
            };
            w.Write(tds[i]);
            if (tds[i] == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else if (tds[i] == 0x6A)
            {
                var declared = Regex.Match(rd.GetDataTypeName(i), @"\((\d+), (\d+)\)");
                scale[i] = declared.Success ? byte.Parse(declared.Groups[2].Value)
                    : rows.Select(v => v[i] is decimal d ? (byte)(decimal.GetBits(d)[3] >> 16) : (byte)0).DefaultIfEmpty().Max();
                w.Write([17, declared.Success ? byte.Parse(declared.Groups[1].Value) : (byte)38, scale[i]]);
            }
            else w.Write((byte)(type is TypeCode.Int16 ? 2 : type is TypeCode.Int32 ? 4 : type is TypeCode.Boolean ? 1 : 8));
            Text(rd.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                switch (row[i])
                {
                    case DBNull when tds[i] == 0xE7: w.Write((ushort)0xFFFF); break;
                    case DBNull: w.Write((byte)0); break;
                    case short v: w.Write((byte)2); w.Write(v); break;
                    case int v: w.Write((byte)4); w.Write(v); break;
                    case long v: w.Write((byte)8); w.Write(v); break;
                    case float or double: w.Write((byte)8); w.Write(Convert.ToDouble(row[i])); break;
                    case bool v: w.Write((byte)1); w.Write(v); break;
                    case DateTime v:
                        w.Write((byte)8);
                        w.Write((v.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((int)(v.TimeOfDay.Ticks * 3 / 100000));
                        break;
                    case decimal v:
                        var bits = decimal.GetBits(decimal.Parse(v.ToString("F" + scale[i], Inv), Inv));
                        w.Write([17, (byte)(v < 0 ? 0 : 1)]);
                        w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                        break;
                    default:
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], Inv));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                        break;
                }
            }
        }
        Done(done, 0x11, rows.Count, 0xC1);
    }

    // A stored procedure's call: select * from name(param => value, ...), its rows as for a batch.
    void Rpc(BinaryReader r)
    {
        r.BaseStream.Position = r.ReadUInt32();
        var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16();
        var args = new List<string>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var param = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
            r.ReadByte();
            args.Add(param + " => " + Value(r, TypeInfo(r)));
        }
        // The procedure runs as a set-returning PostgreSQL function with named arguments, and no
        // return status or output parameters come back, unlike SQL Server's reply to a procedure
        // call.
        Batch($"select * from {name}({string.Join(", ", args)})", 0xFF, 0xFE);
    }

    // SqlBulkCopy's rows, after its "insert bulk" batch named the table.
    void BulkLoad(BinaryReader r)
    {
        r.ReadByte();
        var columns = new (byte, byte)[r.ReadUInt16()];
        var names = new string[columns.Length];
        for (int i = 0; i < columns.Length; i++)
        {
            r.ReadBytes(6);
            columns[i] = TypeInfo(r);
            names[i] = "\"" + Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) + "\"";
        }
        var rows = new List<string>();
        while (r.ReadByte() == 0xD1) rows.Add("(" + string.Join(", ", columns.Select(c => Value(r, c))) + ")");
        Batch(rows.Count == 0 ? ";" : $"insert into {bulkTable} ({string.Join(", ", names)}) values {string.Join(", ", rows)}");
    }

    static (byte type, byte scale) TypeInfo(BinaryReader r)
    {
        var type = r.ReadByte();
        var info = r.ReadBytes(type == 0xE7 ? 7 : type is 0x6A or 0x6C ? 3 : 1);
        return (type, type is 0x6A or 0x6C ? info[2] : (byte)0);
    }

    // A value of the types that SqlClient sends, as a PostgreSQL literal.
    static string Value(BinaryReader r, (byte type, byte scale) column)
    {
        int length = column.type == 0xE7 ? r.ReadUInt16() : r.ReadByte();
        if (length == 0xFFFF || length == 0 && column.type != 0xE7) return "null";
        var b = r.ReadBytes(length);
        if (column.type is 0x6A or 0x6C) Array.Resize(ref b, 17);
        var value = column.type switch
        {
            0x26 => (length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) }).ToString(Inv),
            0x6A or 0x6C => new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, column.scale).ToString(Inv),
            0x6D => (length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b)).ToString("R", Inv),
            0x68 => b[0] == 0 ? "false" : "true",
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            _ => Encoding.Unicode.GetString(b)
        };
        return "'" + value.Replace("'", "''") + "'";
    }

    static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "coalesce(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\blen\s*\(", "length(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
        sql = Call(sql, "convert", a =>
        {
            int depth = 0, comma = 0;
            while (a[comma] != ',' || depth > 0) depth += a[comma++] switch { '(' => 1, ')' => -1, _ => 0 };
            return $"cast({a[(comma + 1)..]} as {a[..comma]})";
        });
        return Call(sql, "count", a => $"cast(count({a}) as int)");
    }

    // Replaces each call fn(args) by what make gives for its args, from the last call back to the first.
    static string Call(string sql, string fn, Func<string, string> make)
    {
        foreach (var m in Regex.Matches(sql, $@"\b{fn}\s*\(", RegexOptions.IgnoreCase).Reverse())
        {
            int start = m.Index + m.Length, end = start;
            for (int depth = 0; depth >= 0; end++) depth += sql[end] switch { '(' => 1, ')' => -1, _ => 0 };
            sql = sql[..m.Index] + make(sql[start..(end - 1)]) + sql[end..];
        }
        return sql;
    }

    void Text(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    void EnvChange(byte type, byte[] value, byte[] old, int unit = 1)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + value.Length + old.Length));
        w.Write([type, (byte)(value.Length / unit)]);
        w.Write(value);
        w.Write((byte)(old.Length / unit));
        w.Write(old);
    }

    void Error(int number, byte severity, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + 2 * message.Length));
        w.Write(number);
        w.Write([1, severity]);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write([0, 0, 1, 0, 0, 0]);
    }

    void Done(byte token, ushort status, long count, ushort command = 0)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }
}
