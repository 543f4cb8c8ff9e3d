// Stand-in for SQL Server, for the DAL's example and tests: speaks the part of TDS that System.Data.SqlClient
// uses for the DAL on 127.0.0.1 and runs the SQL on one shared in-memory SQLite database.
// SET CONTEXT_INFO is kept per session and offered to the SQL as the function CONTEXT_INFO().
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public class SqlServerStandIn
{
    public readonly int Port;
    /// <summary>
    /// Each session runs SQL on SQLite over one shared in-memory database, so T-SQL-only syntax
    /// fails here where SQL Server would run it.
    /// </summary>
    private readonly string _database = "Data Source=standin" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared";
    private readonly SqliteConnection _keeper;

    public SqlServerStandIn(int port, string schemaFile)
    {
        _keeper = new SqliteConnection(_database);
        _keeper.Open();
        new SqliteCommand(File.ReadAllText(schemaFile), _keeper).ExecuteNonQuery();
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream(), _database).Run()) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + new SqlServerStandIn(int.Parse(args[0]), args[1]).Port);
        Thread.Sleep(Timeout.Infinite);
    }
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly Stream _stream;
    readonly SqliteConnection _db;
    readonly MemoryStream _out = new MemoryStream();
    readonly BinaryWriter _w;
    byte[] _context;
    int _packetSize = 4096;

    public Session(Stream stream, string database)
    {
        _stream = stream;
        _w = new BinaryWriter(_out);
        _db = new SqliteConnection(database);
        _db.Open();
        _db.CreateFunction("CONTEXT_INFO", () => _context);
    }

    public void Run()
    {
        byte type, status;
        byte[] m;
        while ((m = Read(out type, out status)) != null)
        {
            // 0x08: first request on a connection taken back from the pool; 0x10: reused in the same transaction
            if ((status & 0x18) != 0)
                _context = null;
            if ((status & 0x08) != 0 && SQLitePCL.raw.sqlite3_get_autocommit(_db.Handle) == 0)
                Exec("ROLLBACK");
            BinaryReader r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, MARS
                _w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2, 0, 0 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: collation, LOGINACK (TDS 7.4), DONE
                _packetSize = BitConverter.ToInt32(m, 8);
                // Any login is accepted; this stub checks no credentials, unlike SQL Server.
                Env(7, Collation, new byte[0]);
                _w.Write((byte)0xAD);
                _w.Write((short)10);
                _w.Write(new byte[] { 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0 });
                Done(0xFD, 0, 0xC1, 0);
            }
            else
            {
                r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                bool ok = true;
                if (type == 0x01)
                    ok = Execute(new string(r.ReadChars((m.Length - (int)r.BaseStream.Position) / 2)), null);
                else if (type == 0x0E)
                    Transaction(r.ReadInt16());
                else if (type == 0x03)
                    ok = Rpc(r);
                Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, (short)(ok ? 0 : 2), 0xC1, 0);
            }
            Send();
        }
        _db.Dispose();
    }

    // 5 begin, 7 commit, 8 rollback: ENVCHANGE 8, 9 or 10 with the transaction's descriptor
    void Transaction(short request)
    {
        // The transaction descriptor is always 1 and any isolation level in the request is
        // ignored, whereas SQL Server gives each transaction its own descriptor and honors the
        // level.
        byte[] descriptor = BitConverter.GetBytes(1L), none = new byte[0];
        Exec(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
        Env((byte)(request == 5 ? 8 : request == 7 ? 9 : 10), request == 5 ? descriptor : none, request == 5 ? none : descriptor);
    }

    void Exec(string sql)
    {
        new SqliteCommand(sql, _db).ExecuteNonQuery();
    }

    bool Rpc(BinaryReader r)
    {
        r.ReadBytes(6); // 0xFFFF, proc id 10 (sp_executesql), option flags
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        string sql = null;
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            // Only the TDS types 0x26, 0xE7 and 0xA5 are read; any other parameter type gives an
            // error here, while SQL Server accepts all its types.
            byte type = r.ReadByte();
            object value = DBNull.Value;
            if (type == 0x26)
            {
                r.ReadByte();
                int length = r.ReadByte();
                if (length > 0)
                    value = length == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            else if (type == 0xE7 || type == 0xA5)
            {
                r.ReadBytes(type == 0xE7 ? 7 : 2); // max length, collation
                int length = r.ReadUInt16();
                if (length != 0xFFFF)
                    value = type == 0xE7 ? Encoding.Unicode.GetString(r.ReadBytes(length)) : r.ReadBytes(length);
            }
            else
                return Error("The stand-in takes no parameter of type 0x" + type.ToString("X2"));
            if (name.Length > 0)
                parameters[name] = value;
            else
                sql ??= (string)value; // the statement, then its declarations
        }
        return Execute(sql, parameters);
    }

    bool Execute(string sql, Dictionary<string, object> parameters)
    {
        byte token = parameters == null ? (byte)0xFD : (byte)0xFF;
        // SET CONTEXT_INFO is recognized only as the whole batch, with a 0x literal or an
        // @parameter; SQL Server also takes it inside a larger batch or with other expressions.
        Match set = Regex.Match(sql, @"^\s*SET\s+CONTEXT_INFO\s+(\S+)\s*$", RegexOptions.IgnoreCase);
        if (set.Success)
        {
            string value = set.Groups[1].Value;
            byte[] context = value.StartsWith("@") ? parameters[value] as byte[] : Convert.FromHexString(value.Substring(2));
            _context = context != null && context.Length > 0 ? context : null;
            return true;
        }
        try
        {
            SqliteCommand command = new SqliteCommand(sql, _db);
            foreach (KeyValuePair<string, object> p in parameters ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue(p.Key, p.Value);
            using SqliteDataReader reader = command.ExecuteReader();
            do
                if (reader.FieldCount > 0)
                    ResultSet(reader, token);
            while (reader.NextResult());
            if (reader.RecordsAffected >= 0)
                Done(token, 0x11, 0xC5, reader.RecordsAffected);
            return true;
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    // COLMETADATA, ROWs, DONE: whole numbers as int, bytes as varbinary, the rest as nvarchar
    void ResultSet(SqliteDataReader reader, byte token)
    {
        bool more = reader.Read();
        byte[] types = new byte[reader.FieldCount];
        _w.Write((byte)0x81);
        _w.Write((short)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            string declared = reader.GetDataTypeName(i).ToUpperInvariant();
            types[i] = declared.Contains("INT") ? (byte)0x26 : declared.Contains("BIN") || declared.Contains("BLOB") ? (byte)0xA5 : (byte)0xE7;
            _w.Write(0);
            _w.Write((short)1);
            _w.Write(types[i]);
            if (types[i] == 0x26)
                _w.Write((byte)4);
            else
                _w.Write((short)8000);
            if (types[i] == 0xE7)
                _w.Write(Collation);
            _w.Write((byte)reader.GetName(i).Length);
            _w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        int count = 0;
        for (; more; more = reader.Read(), count++)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                object value = reader.GetValue(i);
                byte[] data = value is DBNull ? null : types[i] == 0x26 ? BitConverter.GetBytes(Convert.ToInt32(value))
                    : value as byte[] ?? Encoding.Unicode.GetBytes(value.ToString());
                if (types[i] == 0x26)
                    _w.Write((byte)(data?.Length ?? 0));
                else
                    _w.Write((short)(data?.Length ?? -1));
                _w.Write(data ?? new byte[0]);
            }
        }
        Done(token, 0x11, 0xC1, count);
    }

    bool Error(string message)
    {
        _w.Write((byte)0xAA);
        _w.Write((short)(14 + message.Length * 2));
        // Every error goes out as number 50000, state 1, class 16, carrying the SQLite message,
        // unlike SQL Server, which sends each error's own number.
        _w.Write(50000);
        _w.Write((byte)1);
        _w.Write((byte)16);
        _w.Write((short)message.Length);
        _w.Write(Encoding.Unicode.GetBytes(message));
        _w.Write((short)0);
        _w.Write(1);
        return false;
    }

    void Env(byte type, byte[] newValue, byte[] oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((short)(3 + newValue.Length + oldValue.Length));
        _w.Write(type);
        _w.Write((byte)newValue.Length);
        _w.Write(newValue);
        _w.Write((byte)oldValue.Length);
        _w.Write(oldValue);
    }

    // command 0xC1 (SELECT) or 0xC5 (UPDATE): SqlClient adds the count of all but a SELECT to RecordsAffected
    void Done(byte token, short status, short command, long count)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(count);
    }

    byte[] Read(out byte type, out byte status)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        do
        {
            if (_stream.ReadAtLeast(header, 8, false) < 8)
                return null;
            if (message.Length == 0)
            {
                type = header[0];
                status = header[1];
            }
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            _stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    void Send()
    {
        byte[] data = _out.ToArray();
        _out.SetLength(0);
        int offset = 0;
        do
        {
            int length = Math.Min(_packetSize - 8, data.Length - offset);
            offset += length;
            _stream.Write(new byte[] { 0x04, (byte)(offset == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
            _stream.Write(data, offset - length, length);
        }
        while (offset < data.Length);
    }
}
