// SQL Server stand-in, not SQL Server: it speaks the part of the TDS protocol that System.Data.SqlClient
// uses and runs the statements on SQLite, one file per database (the connection's Initial Catalog) in the
// folder it is given. It rewrites only the T-SQL that the ETL library sends and SQLite lacks.
// Start: dotnet run --project stubs/SqlServer -- PORT FOLDER
namespace VallaLio.Stubs.SqlServer
{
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

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", databases in " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 and serves each client connection on its own thread. Port 0 takes a free port.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private readonly TcpListener listener;

        public TdsServer(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => new TdsSession(client, folder).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// One client connection: login, SQL batches, sp_executesql calls and transaction requests.
    /// </summary>
    internal class TdsSession
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string folder;
        private SqliteConnection db;
        private SqliteTransaction tran;
        private long tranId;

        public TdsSession(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] payload;
                while (ReadMessage(out type, out status, out payload))
                {
                    // RESETCONNECTION: a pooled connection is handed on, so what it left open is rolled back.
                    if ((status & 0x08) != 0)
                        Rollback();

                    var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                    var response = new TokenWriter();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(response); break;
                            case 0x10: Login(reader, response); break;
                            case 0x01: SkipHeaders(reader); Execute(Encoding.Unicode.GetString(payload, (int)reader.BaseStream.Position, payload.Length - (int)reader.BaseStream.Position), null, response, false); break;
                            case 0x03: Rpc(reader, response); break;
                            case 0x0E: TransactionRequest(reader, response); break;
                            case 0x06: response.Done(0x20, 0, 0, 0xFD); break;
                            default: throw new NotSupportedException("TDS message type " + type);
                        }
                    }
                    catch (NotSupportedException e)
                    {
                        response = new TokenWriter();
                        response.Error(50000, e.Message);
                        response.Done(0x02, 0, 0, 0xFD);
                    }
                    Send(response.ToArray());
                }
            }
            catch (Exception)
            {
                // The client went away or sent what the stand-in does not read: the connection is closed.
            }
            finally
            {
                Rollback();
                db?.Dispose();
                client.Dispose();
            }
        }

        #region ---------- Messages ----------

        private void PreLogin(TokenWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (byte i = 0; i < options.Length; i++)
            {
                w.Write(i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)0); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var option in options)
                w.Write(option);
        }

        private void Login(BinaryReader r, TokenWriter w)
        {
            r.BaseStream.Position = 68;
            int dbOffset = r.ReadUInt16(), dbLength = r.ReadUInt16();
            r.BaseStream.Position = dbOffset;
            var database = dbLength > 0 ? new string(r.ReadChars(dbLength)) : "master";

            db = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db"));
            db.Open();
            using (var pragma = db.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL";
                pragma.ExecuteNonQuery();
            }

            w.EnvChange(1, w.BVarChar(database), w.BVarChar("master"));
            w.EnvChange(7, w.BVarByte(Collation), w.BVarByte(new byte[0]));
            var ack = new TokenWriter();
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Write(ack.BVarChar("SqlServer stand-in"));
            ack.Write(new byte[] { 16, 0, 0, 0 });
            w.Token(0xAD, ack.ToArray());
            w.EnvChange(4, w.BVarChar(PacketSize.ToString()), w.BVarChar(PacketSize.ToString()));
            w.Done(0, 0, 0, 0xFD);
        }

        private void Rpc(BinaryReader r, TokenWriter w)
        {
            SkipHeaders(r);
            var nameLength = r.ReadUInt16();
            var proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                w.Error(2812, "Could not find stored procedure '" + proc + "'.");
                w.Done(0x02, 0, 0, 0xFE);
                return;
            }
            Execute((string)values[0].Value, values.Skip(2), w, true);
        }

        private void TransactionRequest(BinaryReader r, TokenWriter w)
        {
            SkipHeaders(r);
            var request = r.ReadUInt16();
            var descriptor = BitConverter.GetBytes(tranId);
            if (request == 5)
            {
                tran = tran ?? db.BeginTransaction();
                descriptor = BitConverter.GetBytes(++tranId);
                w.EnvChange(8, w.BVarByte(descriptor), w.BVarByte(new byte[0]));
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7)
                    tran?.Commit();
                Rollback();
                w.EnvChange((byte)(request == 7 ? 9 : 10), w.BVarByte(new byte[0]), w.BVarByte(descriptor));
            }
            else
            {
                w.Error(3902, "Transaction request " + request + " is not supported.");
            }
            w.Done(0, 0, 0, 0xFD);
        }

        #endregion

        #region ---------- Statements ----------

        /// <summary>
        /// Runs the batch on SQLite: each statement with columns gives a result set, the rest their row count.
        /// </summary>
        private void Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, TokenWriter w, bool rpc)
        {
            var done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tran;
                    cmd.CommandText = Rewrite(sql);
                    foreach (var p in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);

                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResultSet(reader, w, done);
                        }
                        while (reader.NextResult());

                        w.Done((ushort)(reader.RecordsAffected >= 0 ? 0x11 : 0x01), 0xC3, Math.Max(reader.RecordsAffected, 0), done);
                    }
                }
            }
            catch (Exception e)
            {
                w.Error(50000 + ((e as SqliteException)?.SqliteErrorCode ?? 0), e.Message);
                w.Done(0x03, 0, 0, done);
            }
            if (rpc)
            {
                // RETURNSTATUS 0: the token has no length before its int.
                w.Write((byte)0x79);
                w.Write(0);
                w.Done(0, 0, 0, 0xFE);
            }
            else
            {
                w.Done(0, 0, 0, 0xFD);
            }
        }

        private static void WriteResultSet(SqliteDataReader reader, TokenWriter w, byte done)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            // Column types follow the values: integers as bigint, numbers as float, anything else as nvarchar(max).
            var types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var present = rows.Select(v => v[i]).Where(v => v != DBNull.Value).ToList();
                types[i] = present.Count > 0 && present.All(v => v is long) ? (byte)0x26
                         : present.Count > 0 && present.All(v => v is long || v is double) ? (byte)0x6D
                         : (byte)0xE7;
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                w.Write(w.BVarChar(reader.GetName(i)));
            }

            foreach (var values in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < values.Length; i++)
                {
                    var value = values[i];
                    if (types[i] == 0xE7)
                    {
                        w.Plp(value == DBNull.Value ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (value == DBNull.Value)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        if (types[i] == 0x26) w.Write((long)value); else w.Write(Convert.ToDouble(value));
                    }
                }
            }
            w.Done(0x11, 0xC1, rows.Count, done);
        }

        /// <summary>
        /// Rewrites the T-SQL that the library and SqlClient send into SQLite's dialect.
        /// </summary>
        private static string Rewrite(string sql)
        {
            const RegexOptions ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            sql = Regex.Replace(sql, @"\bSET\s+(NO_BROWSETABLE|FMTONLY|IDENTITY_INSERT\s+\S+)\s+(ON|OFF)\b\s*;?", " ", ci);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*", "", ci);
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY\b", "LIMIT $2 OFFSET $1", ci);
            sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)\s*(;|$)", "SELECT $2 LIMIT $1$3", ci);
            sql = Regex.Replace(sql, @"\bCREATE\s+PROC(EDURE)?\s+(\S+)\s+AS\b", "CREATE VIEW $2 AS", ci);
            // A batch that is only a name runs that procedure.
            sql = Regex.Replace(sql, @"^\s*(EXEC(UTE)?\s+)?([\w\[\]]+)\s*;?\s*$", "SELECT * FROM $3", ci);
            // The primary key catalog query is answered from SQLite's own table information.
            var table = Regex.Match(sql, @"INFORMATION_SCHEMA\..*\bTABLE_NAME\s*=\s*(@\w+)", ci);
            if (table.Success)
                sql = "SELECT name AS COLUMN_NAME FROM pragma_table_info(" + table.Groups[1].Value + ") WHERE pk > 0 ORDER BY pk";
            return sql;
        }

        #endregion

        #region ---------- Reading ----------

        private bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadExactly(header, 8))
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                status |= header[1];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(data, data.Length))
                    throw new IOException("Connection closed inside a packet.");
                body.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            payload = body.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void SkipHeaders(BinaryReader r)
        {
            var length = r.ReadUInt32();
            r.BaseStream.Position = length;
        }

        /// <summary>
        /// Reads an RPC parameter's TYPE_INFO and value, for the types SqlClient sends for int, long, double,
        /// bool, string and null.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    r.ReadByte();
                    var length = r.ReadByte();
                    var bytes = r.ReadBytes(length);
                    if (length == 0) return null;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    if (type == 0x68) return bytes[0] != 0;
                    return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                case 0xE7: // NVARCHAR
                    var max = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (max == 0xFFFF)
                        return ReadPlp(r);
                    var size = r.ReadUInt16();
                    return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
                case 0x63: // NTEXT
                    r.ReadUInt32();
                    r.ReadBytes(5);
                    var textSize = r.ReadUInt32();
                    return textSize == 0xFFFFFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes((int)textSize));
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            }
        }

        private static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        #endregion

        #region ---------- Writing ----------

        private void Send(byte[] data)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var chunk = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + chunk == data.Length;
                var length = chunk + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, chunk);
                offset += chunk;
            }
            while (offset < data.Length);
        }

        private void Rollback()
        {
            tran?.Dispose();
            tran = null;
        }

        #endregion
    }

    /// <summary>
    /// Builds a TDS token stream, little-endian as the protocol wants it.
    /// </summary>
    internal class TokenWriter : BinaryWriter
    {
        public TokenWriter() : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }

        public byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        public byte[] BVarByte(byte[] data)
        {
            return new[] { (byte)data.Length }.Concat(data).ToArray();
        }

        /// <summary>A token with a USHORT length before its data.</summary>
        public void Token(byte token, byte[] data)
        {
            Write(token);
            Write((ushort)data.Length);
            Write(data);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
        }

        public void Done(ushort status, ushort command, long count, byte token)
        {
            Write(token);
            Write(status);
            Write(command);
            Write(count);
        }

        public void Error(int number, string message)
        {
            var error = new TokenWriter();
            error.Write(number);
            error.Write((byte)1);
            error.Write((byte)16);
            error.Write((ushort)message.Length);
            error.Write(Encoding.Unicode.GetBytes(message));
            error.Write(error.BVarChar("stand-in"));
            error.Write((byte)0);
            error.Write(1);
            Token(0xAA, error.ToArray());
        }

        /// <summary>An nvarchar(max) value in PLP form, or its null.</summary>
        public void Plp(string text)
        {
            if (text == null)
            {
                Write(ulong.MaxValue);
                return;
            }
            var bytes = Encoding.Unicode.GetBytes(text);
            Write((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                Write((uint)bytes.Length);
                Write(bytes);
            }
            Write(0u);
        }
    }
}
