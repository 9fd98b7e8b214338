// Stand-in for SQL Server, which can't be had here. A small TDS 7.4 server on 127.0.0.1 that speaks as much
// of the protocol as System.Data.SqlClient uses for WindowsServiceCS, and hands the SQL itself to SQLite
// (Microsoft.Data.Sqlite) in the database file that its command line names: every result comes from SQLite.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file>
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

bool isNew = !File.Exists(args[1]);
var db = new SqliteConnection("Data Source=" + args[1]);
db.Open();
if (isNew)
{
    using var schema = db.CreateCommand();
    schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
    schema.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{args[0]}, database {args[1]}, pid {Environment.ProcessId}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    // Every client shares the one SQLite connection and takes a lock for each statement, so a
    // transaction begun by one client also covers statements from the others; SQL Server keeps
    // transactions per session.
    _ = Task.Run(() => new Session(client, db).Run());
}

class Session(TcpClient client, SqliteConnection db)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly Stream stream = client.GetStream();
    readonly BinaryWriter w = new(new MemoryStream(), Encoding.Unicode);
    int packetSize = 4096;

    public void Run()
    {
        using (client)
        {
            try
            {
                while (true)
                {
                    var message = Receive(out byte type);
                    if (type == 0x12) // PRELOGIN: VERSION 15.0, ENCRYPTION 0x02 (không hỗ trợ)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                    else if (type == 0x10)
                        Login(message);
                    else if (type == 0x01) // SQL batch, sau ALL_HEADERS
                        Execute(Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]), [], false);
                    else if (type == 0x03)
                        Rpc(new Reader(message));
                    else
                        continue;
                    Send();
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }
    }

    byte[] Receive(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        type = header[0];
        return message.ToArray();
    }

    // Gửi câu trả lời (0x04), chia gói theo packet size mà client đã xin
    void Send()
    {
        var data = ((MemoryStream)w.BaseStream).ToArray();
        w.BaseStream.SetLength(0);
        byte id = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += packetSize - 8, id++)
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0]);
            stream.Write(data, offset, length);
        }
    }

    void Login(byte[] login)
    {
        // Accepts any login without checking the user name or password, while SQL Server refuses
        // bad credentials with a login error.
        packetSize = BitConverter.ToInt32(login, 8);
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        // Reports back whatever database the client asked for without checking that it exists, so
        // every database name reaches the one SQLite file.
        Token(0xE3, t => { t.Write((byte)1); BVarChar(t, database); t.Write((byte)0); });
        Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 15, 0, 0, 0 }); });
        Done(0xFD, 0, 0);
    }

    // sp_executesql: câu lệnh, khai báo, rồi @0, @1, ...
    void Rpc(Reader r)
    {
        r.Pos = BitConverter.ToInt32(r.Data);
        // Skips the procedure name or id, so every RPC runs as sp_executesql, while SQL Server
        // runs the procedure it names.
        if (r.U16() == 0xFFFF)
            r.U16();
        r.U16();
        var parameters = new List<(string Name, object Value)>();
        while (r.Pos < r.Data.Length)
        {
            string name = Encoding.Unicode.GetString(r.Bytes(r.U8() * 2));
            r.U8();
            parameters.Add((name, r.Value()));
        }
        Execute((string)parameters[0].Value, parameters.Skip(2), true);
    }

    void Execute(string sql, IEnumerable<(string Name, object Value)> parameters, bool rpc)
    {
        long count;
        try
        {
            lock (db)
            {
                using var cmd = db.CreateCommand();
                // Passes the text to SQLite unchanged, so T-SQL that SQLite lacks, such as TOP or
                // GETDATE(), fails here even though SQL Server accepts it.
                cmd.CommandText = sql;
                foreach (var p in parameters)
                    cmd.Parameters.AddWithValue(p.Name, p.Value);
                using var reader = cmd.ExecuteReader();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                count = reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected;
                if (reader.FieldCount > 0)
                    Results(sql, reader, rows);
            }
        }
        catch (SqliteException e)
        {
            // Sends every SQLite error as message number 50000 with state 1 and severity 16, while
            // SQL Server sends the number of the actual error, such as 2627 for a duplicate
            // primary key.
            Token(0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)e.Message.Length); t.Write(e.Message.ToCharArray()); BVarChar(t, "SqlServer"); t.Write((byte)0); t.Write(1); });
            Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            return;
        }
        Done(rpc ? (byte)0xFF : (byte)0xFD, 0x10, count);
        if (rpc)
            Done(0xFE, 0, 0);
    }

    // COLMETADATA rồi ROW, kiểu lấy từ kiểu khai báo của cột (hoặc từ giá trị, với biểu thức như COUNT(*))
    void Results(string sql, SqliteDataReader reader, List<object[]> rows)
    {
        var columns = new (byte Type, int Length, int[] Size)[reader.FieldCount];
        raw.sqlite3_prepare_v2(db.Handle, sql, out sqlite3_stmt stmt, out _);
        using (stmt)
            for (int i = 0; i < columns.Length; i++)
            {
                // A column with no declared type, such as an expression, comes back as BIGINT when
                // its first non-null value is an integer and as NVARCHAR otherwise, so a REAL
                // result reaches the client as text instead of float.
                string declared = (raw.sqlite3_column_decltype(stmt, i).utf8_to_string()
                    ?? (rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull) is long ? "BIGINT" : "NVARCHAR")).ToUpperInvariant();
                int[] size = Regex.Matches(declared, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
                var (type, length) = declared.StartsWith("UNIQUEIDENTIFIER") ? (0x24, 16)
                    : declared.StartsWith("BIT") ? (0x68, 1)
                    : declared.StartsWith("DATETIME") ? (0x6F, 8)
                    : declared.StartsWith("DECIMAL") ? (0x6A, 17)
                    : declared == "INT" ? (0x26, 4)
                    : declared.Contains("INT") ? (0x26, 8)
                    : (0xE7, size.Length > 0 ? size[0] * 2 : 8000);
                columns[i] = ((byte)type, length, size);
            }
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (int i = 0; i < columns.Length; i++)
        {
            var (type, length, size) = columns[i];
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write(type);
            if (type == 0xE7) { w.Write((ushort)length); w.Write(Collation); }
            else w.Write((byte)length);
            if (type == 0x6A) { w.Write((byte)size[0]); w.Write((byte)size[1]); }
            BVarChar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                var (type, length, size) = columns[i];
                object v = row[i];
                if (type == 0xE7)
                {
                    string text = v is DBNull ? null : Convert.ToString(v);
                    w.Write((ushort)(text == null ? 0xFFFF : text.Length * 2));
                    w.Write((text ?? "").ToCharArray());
                    continue;
                }
                w.Write((byte)(v is DBNull ? 0 : length));
                if (v is DBNull)
                    continue;
                if (type == 0x24)
                    w.Write(Guid.Parse((string)v).ToByteArray());
                else if (type == 0x68)
                    w.Write(Convert.ToBoolean(v));
                else if (type == 0x26)
                    w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, length);
                else if (type == 0x6F)
                {
                    var time = DateTime.Parse((string)v);
                    w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    decimal d = Convert.ToDecimal(v);
                    var mantissa = new byte[16];
                    new BigInteger(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, size[1]))).TryWriteBytes(mantissa, out _);
                    w.Write((byte)(d < 0 ? 0 : 1));
                    w.Write(mantissa);
                }
            }
        }
    }

    void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
        var t = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        body(t);
        w.Write(token);
        w.Write((ushort)t.BaseStream.Length);
        w.Write(((MemoryStream)t.BaseStream).ToArray());
    }

    static void BVarChar(BinaryWriter t, string s)
    {
        t.Write((byte)s.Length);
        t.Write(s.ToCharArray());
    }
}

// Đọc tham số RPC: TYPE_INFO rồi giá trị; Guid, DateTime lưu thành text để so sánh được
class Reader(byte[] data)
{
    public byte[] Data = data;
    public int Pos;
    public byte U8() => Data[Pos++];
    public ushort U16() => BitConverter.ToUInt16(Bytes(2));
    public byte[] Bytes(int n) { Pos += n; return Data[(Pos - n)..Pos]; }

    public object Value()
    {
        byte type = U8();
        if (type == 0xE7)
        {
            ushort max = U16();
            Bytes(5);
            if (max != 0xFFFF)
            {
                ushort length = U16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(Bytes(length));
            }
            if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue)
                return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk = BitConverter.ToInt32(Bytes(4)); chunk > 0; chunk = BitConverter.ToInt32(Bytes(4)))
                text.Write(Bytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        if (type == 0x6A || type == 0x6C)
        {
            Bytes(1);
            U8();
            byte scale = U8();
            byte length = U8();
            if (length == 0)
                return DBNull.Value;
            bool positive = U8() == 1;
            var mantissa = Bytes(length - 1);
            return (decimal)new BigInteger(mantissa, isUnsigned: true) / (decimal)Math.Pow(10, scale) * (positive ? 1 : -1);
        }
        U8();
        byte size = U8();
        if (size == 0)
            return DBNull.Value;
        var value = Bytes(size);
        return type switch
        {
            0x24 => new Guid(value).ToString(),
            0x68 => value[0] != 0 ? 1L : 0L,
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value)).AddMilliseconds(BitConverter.ToUInt32(value, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss.fff"),
            _ => size == 4 ? BitConverter.ToInt32(value) : size == 8 ? BitConverter.ToInt64(value) : value[0],
        };
    }
}
