// A stand-in for Microsoft SQL Server (see TdsServer.cs), not the real thing: one TDS 7.4 connection.
// Handles PRELOGIN (encryption not supported, so no TLS), LOGIN7, the transaction manager's begin, commit and
// rollback (the RESETCONNECTION status bit rolls back too), RPC calls, and ATTENTION. Numbers are little-endian
// unless MS-TDS says otherwise (packet header lengths, LOGINACK's TDS version).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each request is answered in full before the next message is read. A fault anywhere in a
    /// request discards the partial answer and sends only the error, unlike SQL Server, which can
    /// send rows before an error and can cancel a request that is still running when ATTENTION
    /// comes.
    /// </summary>
    public class Param
    {
        public string Name;     // as sent, with its @
        public bool Output, Default; // Default: sent without a value (SqlParameter.Value null)
        public TdsType Type;
        public object Value;    // null for NULL
    }

    /// <summary>A rowset (Columns and Rows) or a statement's count.</summary>
    public class Result
    {
        public List<TdsType> Columns;
        public List<object[]> Rows;
        public ushort Command;  // 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE
        public long Count;
    }

    public class SqlFault : Exception
    {
        public readonly int Number;
        public SqlFault(int number, string message) : base(message) { Number = number; }
    }

    class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        readonly TdsServer _server;
        readonly TcpClient _client;
        readonly Stream _net;
        SqliteConnection _db;
        int _packetSize = 4096;
        long _transaction;      // descriptor of the open transaction, 0 when none

        public Session(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _client.NoDelay = true;
            _net = client.GetStream();
        }

        public void Close()
        {
            _client.Close();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] payload;
                while (ReadMessage(out type, out status, out payload))
                {
                    if ((status & 0x08) != 0 && _transaction != 0) EndTransaction("ROLLBACK"); // RESETCONNECTION
                    var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(r, w); break;
                        case 0x03: Guard(w, 0xFE, () => Rpc(r, w)); break;
                        case 0x0E: Guard(w, 0xFD, () => TransactionManager(r, w)); break;
                        case 0x06: Done(w, 0xFD, 0x20, 0, 0); break; // ATTENTION: the answer was already sent
                        case 0x01: Guard(w, 0xFD, () => { throw new SqlFault(40000, "SQL batches are not supported by the stand-in"); }); break;
                        default: return;
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException)) Console.Error.WriteLine("SqlServerStandIn: " + ex);
            }
            finally
            {
                _client.Close();
                if (_db != null) _db.Dispose();
            }
        }

        #region packets

        bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            type = status = 0;
            payload = null;
            var ms = new MemoryStream();
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExact(8);
                if (header == null) return false;
                if (first) { type = header[0]; status = header[1]; }
                byte[] body = ReadExact(((header[2] << 8) | header[3]) - 8);
                if (body == null) return false;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break; // end of message
            }
            payload = ms.ToArray();
            return true;
        }

        byte[] ReadExact(int n)
        {
            var buffer = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = _net.Read(buffer, got, n - got)) <= 0) return null;
            return buffer;
        }

        // Replies are packet type 4 (tabular result), cut to the packet size agreed at login.
        void Send(byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(_packetSize - 8, payload.Length - offset);
                bool last = offset + n == payload.Length;
                var packet = new byte[n + 8];
                // Every reply packet carries the same SPID, 0x0033, unlike SQL Server, which gives
                // each connection its own.
                new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 }.CopyTo(packet, 0);
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                _net.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
            _net.Flush();
        }

        #endregion

        #region login

        void PreLogin(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS: 5-byte entries (offsets big-endian), then the data.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 /* NOT_SUP */ }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
                offset += data[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] d in data) w.Write(d);
        }

        void Login(BinaryReader r, BinaryWriter w)
        {
            byte[] login = ((MemoryStream)r.BaseStream).ToArray();
            _packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(login, 8)));
            // The login name and password are never read, so any credentials log in. The database
            // name is only echoed back in the ENVCHANGE, so a name that does not exist still logs
            // in, unlike SQL Server, which checks both and refuses such a login.
            int dbOffset = BitConverter.ToUInt16(login, 68), dbLength = BitConverter.ToUInt16(login, 70);
            string database = dbLength > 0 ? Encoding.Unicode.GetString(login, dbOffset, dbLength * 2) : "master";
            _db = _server.OpenDatabase();

            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);                                   // interface: T-SQL
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });     // TDS 7.4, big-endian
                BVarChar(t, "SqlServerStandIn");
                t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            EnvChange(w, 1, Unicode(database), Unicode("master"), true);
            EnvChange(w, 7, Collation, new byte[0], false);
            EnvChange(w, 4, Unicode(_packetSize.ToString()), Unicode("4096"), true);
            Done(w, 0xFD, 0, 0, 0);
        }

        #endregion

        #region transactions

        // TM request types: 5 begin, 7 commit, 8 rollback. ENVCHANGE 8/9/10 carry the 8-byte descriptor.
        void TransactionManager(BinaryReader r, BinaryWriter w)
        {
            SkipHeaders(r);
            // Only the request type is read, so a begin request's isolation level and name are
            // ignored, unlike SQL Server, which applies the requested level.
            switch (r.ReadUInt16())
            {
                case 5:
                    if (_transaction != 0) throw new SqlFault(3902, "The stand-in supports no nested transactions.");
                    TdsServer.Exec(_db, "BEGIN");
                    _transaction = DateTime.UtcNow.Ticks;
                    EnvChange(w, 8, BitConverter.GetBytes(_transaction), new byte[0], false);
                    break;
                case 7:
                    if (_transaction == 0) throw new SqlFault(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    EnvChange(w, 9, new byte[0], BitConverter.GetBytes(_transaction), false);
                    EndTransaction("COMMIT");
                    break;
                case 8:
                    if (_transaction == 0) throw new SqlFault(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    EnvChange(w, 10, new byte[0], BitConverter.GetBytes(_transaction), false);
                    EndTransaction("ROLLBACK");
                    break;
                default:
                    throw new SqlFault(40000, "Transaction manager request not supported by the stand-in.");
            }
            Done(w, 0xFD, 0, 0, 0);
        }

        void EndTransaction(string sql)
        {
            _transaction = 0;
            try { TdsServer.Exec(_db, sql); }
            catch (SqliteException) when (sql == "ROLLBACK") { } // SQLite may have rolled back already
        }

        #endregion

        #region rpc

        void Rpc(BinaryReader r, BinaryWriter w)
        {
            SkipHeaders(r);
            int nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) throw new SqlFault(2812, "Procedure ids are not supported by the stand-in.");
            string name = Chars(r, nameLength);
            r.ReadUInt16(); // option flags
            var ps = new List<Param>();
            // Parameters up to the end, or to a batch separator (0x80, 0xFF): the stand-in runs one call per request.
            while (r.BaseStream.Position < r.BaseStream.Length && NextByte(r) != 0x80 && NextByte(r) != 0xFF)
            {
                var p = new Param { Name = BVarChar(r) };
                byte status = r.ReadByte();
                p.Output = (status & 0x01) != 0;
                p.Default = (status & 0x02) != 0;
                ReadValue(r, p);
                ps.Add(p);
            }

            Result result = new Procedures(_server, _db).Run(name, ps);
            if (result.Columns != null)
            {
                ColMetadata(w, result.Columns);
                foreach (object[] row in result.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++) WriteValue(w, result.Columns[i], row[i]);
                }
            }
            Done(w, 0xFF, 0x11, result.Command, result.Count); // DONEINPROC: more, count
            // The return status is 0 for every call, unlike SQL Server, which sends the value the
            // procedure returns.
            w.Write((byte)0x79); // RETURNSTATUS
            w.Write(0);
            for (int i = 0; i < ps.Count; i++)
            {
                if (!ps[i].Output) continue;
                w.Write((byte)0xAC); // RETURNVALUE
                w.Write((ushort)i);
                BVarChar(w, ps[i].Name);
                w.Write((byte)0x01);
                w.Write(0);
                w.Write((ushort)0x01);
                WriteTypeInfo(w, ps[i].Type);
                WriteValue(w, ps[i].Type, ps[i].Value);
            }
            Done(w, 0xFE, 0, 0xE0, 0);
        }

        void ReadValue(BinaryReader r, Param p)
        {
            var t = p.Type = new TdsType { Name = p.Name, Type = r.ReadByte() };
            switch (t.Type)
            {
                case 0x26:
                    t.Length = r.ReadByte();
                    p.Value = ReadInt(r, r.ReadByte());
                    break;
                case 0xE7: case 0xA5:
                    t.Length = r.ReadUInt16();
                    if (t.Type == 0xE7) r.ReadBytes(5); // collation
                    byte[] bytes = t.Length == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                    p.Value = bytes == null || t.Type == 0xA5 ? (object)bytes : Encoding.Unicode.GetString(bytes);
                    break;
                case 0xF1:
                    r.ReadByte(); // 0: no schema collection
                    t.Length = 0xFFFF;
                    byte[] xml = ReadPlp(r);
                    p.Value = xml == null ? null : Encoding.Unicode.GetString(xml).TrimStart('\uFEFF');
                    break;
                default:
                    throw new SqlFault(40000, string.Format("Parameter {0}: TDS type 0x{1:X2} is not supported by the stand-in.", p.Name, t.Type));
            }
        }

        static int NextByte(BinaryReader r)
        {
            int b = r.BaseStream.ReadByte();
            r.BaseStream.Position--;
            return b;
        }

        static object ReadInt(BinaryReader r, int length)
        {
            switch (length)
            {
                case 0: return null;
                case 1: return r.ReadByte();
                case 2: return r.ReadInt16();
                case 4: return r.ReadInt32();
                default: return r.ReadInt64();
            }
        }

        static byte[] ReadShortBytes(BinaryReader r)
        {
            int n = r.ReadUInt16();
            return n == 0xFFFF ? null : r.ReadBytes(n);
        }

        // PLP: 8-byte total length (all ones for NULL), then chunks with 4-byte lengths up to a zero one.
        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = r.ReadInt32()) != 0; ) ms.Write(r.ReadBytes(n), 0, n);
            return ms.ToArray();
        }

        #endregion

        #region tokens

        // Runs a request; a fault becomes an ERROR token and a DONE (or DONEPROC) with the error bit.
        void Guard(BinaryWriter w, byte done, Action request)
        {
            try
            {
                request();
            }
            catch (Exception ex)
            {
                w.BaseStream.SetLength(0);
                int number = ex is SqlFault ? ((SqlFault)ex).Number : 50000;
                Token(w, 0xAA, t =>
                {
                    t.Write(number);
                    t.Write((byte)1);   // state
                    // Every fault is reported at class 16 and state 1, and a fault that is not a
                    // SqlFault gets number 50000, unlike SQL Server, whose errors carry their own
                    // severity and state.
                    t.Write((byte)16);  // class: a user error, SqlClient throws SqlException
                    t.Write((ushort)ex.Message.Length);
                    t.Write(ex.Message.ToCharArray());
                    BVarChar(t, "SqlServerStandIn");
                    BVarChar(t, "");
                    t.Write(1);         // line
                });
                Done(w, done, 0x02, 0, 0);
            }
        }

        static void SkipHeaders(BinaryReader r)
        {
            int length = r.ReadInt32(); // ALL_HEADERS: the transaction descriptor is the connection's own
            r.BaseStream.Position += length - 4;
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var t = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            body(t);
            byte[] bytes = ((MemoryStream)t.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        // ENVCHANGE: text values are B_VARCHAR (length in characters), binary ones B_VARBYTE.
        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue, bool text)
        {
            int unit = text ? 2 : 1;
            Token(w, 0xE3, t =>
            {
                t.Write(type);
                t.Write((byte)(newValue.Length / unit));
                t.Write(newValue);
                t.Write((byte)(oldValue.Length / unit));
                t.Write(oldValue);
            });
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void ColMetadata(BinaryWriter w, List<TdsType> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (TdsType c in columns)
            {
                w.Write(0); // user type
                w.Write((ushort)((c.Nullable ? 0x01 : 0) | (c.Identity ? 0x10 : 0x08)));
                WriteTypeInfo(w, c);
                BVarChar(w, c.Name);
            }
        }

        // SqlClient reads an int column that is not nullable as the fixed-length type (INT1, INT2, INT4, INT8).
        static bool IsFixed(TdsType t)
        {
            return !t.Nullable && t.Type == 0x26;
        }

        static void WriteTypeInfo(BinaryWriter w, TdsType t)
        {
            if (IsFixed(t))
            {
                w.Write(t.Length == 1 ? (byte)0x30 : t.Length == 2 ? (byte)0x34 : t.Length == 4 ? (byte)0x38 : (byte)0x7F);
                return;
            }
            w.Write(t.Type);
            switch (t.Type)
            {
                case 0x26: w.Write((byte)t.Length); break;
                case 0xF1: w.Write((byte)0); break; // no schema collection
                default:
                    w.Write((ushort)t.Length);
                    // Every nvarchar column and parameter is described with this one collation,
                    // whatever the schema declares, unlike SQL Server, which sends each column's
                    // own collation.
                    if (t.Type == 0xE7) w.Write(Collation);
                    break;
            }
        }

        static void WriteValue(BinaryWriter w, TdsType t, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (t.Type == 0x26)
            {
                if (!IsFixed(t)) w.Write((byte)(isNull ? 0 : t.Length));
                if (!isNull) w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, t.Length);
                return;
            }
            byte[] data = isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
            if (!t.IsPlp)
            {
                w.Write((ushort)(isNull ? 0xFFFF : data.Length));
                if (!isNull) w.Write(data);
            }
            else if (isNull) w.Write(ulong.MaxValue);
            else
            {
                w.Write((long)data.Length);
                if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                w.Write(0);
            }
        }

        static byte[] Unicode(string s)
        {
            return Encoding.Unicode.GetBytes(s);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(s.ToCharArray());
        }

        static string BVarChar(BinaryReader r)
        {
            return Chars(r, r.ReadByte());
        }

        static string Chars(BinaryReader r, int count)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(count * 2));
        }

        #endregion
    }
}
