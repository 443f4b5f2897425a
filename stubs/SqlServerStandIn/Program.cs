// A stand-in for SQL Server, which these machines lack. It speaks just enough TDS 7.4 for what
// System.Data.SqlClient sends on SqlServerHelper's calls and hands each statement to SQLite as
// written, on one database file. ../shared/TDS-NOTES.md holds the wire facts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Server
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly SqliteConnection db;
    BinaryWriter w;
    string bulkTable;

    Server(string dbFile)
    {
        db = new SqliteConnection("Data Source=" + dbFile);
        db.Open();
    }

    static void Main(string[] args)
    {
        int port = Start(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "standin.db");
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1 (port 0: a free one) and returns the port.</summary>
    public static int Start(int port, string dbFile)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Server(dbFile).Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (db)
        {
            Stream stream = client.GetStream();
            byte[] head = new byte[8];
            try
            {
                while (true)
                {
                    // A message is one or more packets; the last has status bit 0x01.
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(head);
                        byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                        stream.ReadExactly(body);
                        message.Write(body);
                    } while ((head[1] & 1) == 0);
                    message.Position = 0;
                    byte[] reply = Reply(head[0], new BinaryReader(message));
                    for (int offset = 0, id = 1; offset < reply.Length; offset += 4088, id++)
                    {
                        int n = Math.Min(4088, reply.Length - offset);
                        stream.Write(new byte[] { 4, (byte)(offset + n == reply.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                        stream.Write(reply, offset, n);
                    }
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }
    }

    byte[] Reply(int type, BinaryReader r)
    {
        MemoryStream reply = new MemoryStream();
        w = new BinaryWriter(reply);
        try
        {
            if (type == 0x01 || type == 0x03 || type == 0x0E)
            {
                r.ReadBytes(r.ReadInt32() - 4);
            }
            switch (type)
            {
                case 0x12: // PRELOGIN: no encryption
                    w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
                    break;
                // Any login is accepted because no LOGIN7 field is read, so wrong credentials or a
                // missing database still connect. SQL Server checks both and refuses a failed
                // login.
                case 0x10: // LOGIN7: LOGINACK for TDS 7.4, then the collation
                    w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 11, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                    w.Write(Collation);
                    w.Write((byte)0);
                    Done(0, 0, 0);
                    break;
                case 0x01:
                    Batch(Encoding.Unicode.GetString(r.ReadBytes((int)r.BaseStream.Length)));
                    break;
                case 0x03:
                    Rpc(r);
                    break;
                case 0x0E:
                    // Begin (5), commit (7), rollback (8).
                    int request = r.ReadUInt16();
                    new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
                    w.Write(request == 5 ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 3, 0, (byte)(request == 7 ? 9 : 10), 0, 0 });
                    Done(0, 0, 0);
                    break;
                case 0x07:
                    BulkLoad(r);
                    break;
                case 0x06: // attention
                    Done(0x20, 0, 0);
                    break;
            }
        }
        catch (Exception ex)
        {
            // ERROR 50000, state 1, class 16
            byte[] message = Encoding.Unicode.GetBytes(ex.Message);
            // Every failure, whatever its cause, carries this one error number and the exception's
            // own message. SQL Server gives each error its own number and text, such as 208 for an
            // unknown object.
            w.Write(new byte[] { 0xAA, (byte)(14 + message.Length), (byte)((14 + message.Length) >> 8), 0x50, 0xC3, 0, 0, 1, 16 });
            w.Write((ushort)ex.Message.Length);
            w.Write(message);
            w.Write(new byte[6]);
            Done(2, 0, 0);
        }
        return reply.ToArray();
    }

    void Done(int status, int command, long count)
    {
        w.Write(new byte[] { 0xFD, (byte)status, 0, (byte)command, 0 });
        w.Write(count);
    }

    void Batch(string sql)
    {
        Match metadata = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+) SET FMTONLY OFF");
        if (metadata.Success)
        {
            // SqlBulkCopy's metadata: @@trancount, the columns, their collations (NULL).
            string table = metadata.Groups[1].Value;
            SqliteCommand command = new SqliteCommand("select 0; select * from " + table + " where 1=2; select cid, name, null, null from pragma_table_info(@table)", db);
            command.Parameters.AddWithValue("@table", table);
            Execute(command);
        }
        else if (sql.StartsWith("insert bulk "))
        {
            bulkTable = sql.Split(' ')[2];
            Done(0, 0, 0);
        }
        else
        {
            Execute(new SqliteCommand(sql, db));
        }
    }

    void Rpc(BinaryReader r)
    {
        // sp_executesql: the statement, the declarations, the named parameters.
        r.ReadBytes(6);
        SqliteCommand command = new SqliteCommand(null, db);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            object value = ReadValue(r, ReadType(r));
            if (command.CommandText == "")
            {
                command.CommandText = (string)value;
            }
            else if (name != "")
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
        }
        Execute(command);
    }

    void BulkLoad(BinaryReader r)
    {
        r.ReadByte();
        string[] names = new string[r.ReadUInt16()];
        byte[] types = new byte[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            r.ReadBytes(6);
            types[i] = ReadType(r);
            names[i] = "[" + Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) + "]";
        }
        SqliteCommand insert = new SqliteCommand("insert into " + bulkTable + " (" + string.Join(",", names)
            + ") values (" + string.Join(",", names.Select((name, i) => "@p" + i)) + ")", db);
        int rows = 0;
        while (r.ReadByte() == 0xD1)
        {
            insert.Parameters.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                insert.Parameters.AddWithValue("@p" + i, ReadValue(r, types[i]) ?? DBNull.Value);
            }
            rows += insert.ExecuteNonQuery();
        }
        Done(0x10, 0, rows);
    }

    static byte ReadType(BinaryReader r)
    {
        // Only these parameter and bulk-column types are read, and any other, such as datetime or
        // decimal, fails here with NotSupportedException. SQL Server accepts those types.
        byte type = r.ReadByte();
        // INTN, BITN, FLTN: max length; NVARCHAR, NTEXT: max length, collation.
        r.ReadBytes(type switch
        {
            0x26 or 0x68 or 0x6D => 1,
            0xE7 => 7,
            0x63 => 9,
            _ => throw new NotSupportedException("The SQL Server stand-in takes no TDS type 0x" + type.ToString("X2") + "."),
        });
        return type;
    }

    static object ReadValue(BinaryReader r, byte type)
    {
        if (type == 0xE7 || type == 0x63)
        {
            long length = type == 0xE7 ? r.ReadUInt16() : r.ReadUInt32();
            return length == (type == 0xE7 ? ushort.MaxValue : uint.MaxValue) ? null : Encoding.Unicode.GetString(r.ReadBytes((int)length));
        }
        byte[] b = r.ReadBytes(r.ReadByte());
        if (type == 0x6D && b.Length > 0)
        {
            return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
        }
        return b.Length == 0 ? null : b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
    }

    void Execute(SqliteCommand command)
    {
        int before = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            do
            {
                if (reader.FieldCount > 0)
                {
                    ResultSet(reader);
                }
            } while (reader.NextResult());
            // RecordsAffected stays -1 when only queries ran.
            Done(reader.RecordsAffected < 0 ? 0 : 0x10, 0xC3, SQLitePCL.raw.sqlite3_total_changes(db.Handle) - before);
        }
    }

    void ResultSet(SqliteDataReader reader)
    {
        // The declared type, else the first row's value type: read before the rows.
        string[] declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToArray();
        List<object[]> rows = new List<object[]>();
        while (reader.Read())
        {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        byte[][] types = new byte[declared.Length][];
        w.Write((byte)0x81);
        w.Write((ushort)declared.Length);
        for (int i = 0; i < declared.Length; i++)
        {
            string type = declared[i];
            // Result columns go out only as int, bigint, float or nvarchar, so a declared datetime
            // or decimal column is sent as text. An int column holding a value beyond the int
            // range goes out as bigint. SQL Server keeps each column's declared type.
            types[i] = type.Contains("INT")
                ? new byte[] { 0x26, (byte)(!type.Contains("BIG") && rows.All(row => row[i] is not long l || l == (int)l) ? 4 : 8) }
                : type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB") ? new byte[] { 0x6D, 8 }
                : new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray();
            // User type 0, nullable
            w.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
            w.Write(types[i]);
            w.Write((byte)reader.GetName(i).Length);
            w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                byte[] type = types[i];
                byte[] value = row[i] is DBNull ? new byte[0]
                    : type[0] == 0xE7 ? Encoding.Unicode.GetBytes(Convert.ToString(row[i]))
                    : type[0] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(row[i]))
                    : BitConverter.GetBytes(Convert.ToInt64(row[i]))[..type[1]];
                if (type[0] == 0xE7)
                {
                    w.Write((ushort)(row[i] is DBNull ? 0xFFFF : value.Length));
                }
                else
                {
                    w.Write((byte)value.Length);
                }
                w.Write(value);
            }
        }
        Done(0x11, 0xC1, rows.Count);
    }
}
