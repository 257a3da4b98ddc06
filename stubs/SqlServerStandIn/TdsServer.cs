// A stand-in for Microsoft SQL Server, used by the tests and the example of 001_WelroTraBusinessLayer; not the
// real thing. It listens on 127.0.0.1, speaks as much TDS 7.4 as Mono's managed System.Data.SqlClient needs
// (Session.cs) and keeps the data in a temporary SQLite database (Mono.Data.Sqlite). The tables come from the
// CREATE TABLE statements of the schema file, the procedures it may call from its CREATE PROCEDURE names;
// each procedure is carried out from its name (<Table>_<Op>) and the table's columns (Procedures.cs), with a
// @Value that the procedure declares as nvarchar taken as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>A column of a table, or the type of an RPC parameter, as TDS describes it.</summary>
    public class TdsType
    {
        public string Name;
        public byte Type;       // TDS type: 0x26 INTN, 0xE7 NVARCHAR, 0xA5 BIGVARBINARY, 0xF1 XML
        public int Length;      // bytes; 0xFFFF for the (max) types sent as PLP
        public bool Nullable = true, Identity;

        public bool IsPlp { get { return Length == 0xFFFF || Type == 0xF1; } }

        // Maps a T-SQL type (with its length argument) to its TDS type.
        public static TdsType FromSql(string name, string sqlType, string size)
        {
            var t = new TdsType { Name = name };
            int n;
            bool max = !int.TryParse(size, out n);
            switch (sqlType.ToLowerInvariant())
            {
                case "tinyint": t.Type = 0x26; t.Length = 1; break;
                case "smallint": t.Type = 0x26; t.Length = 2; break;
                case "int": t.Type = 0x26; t.Length = 4; break;
                case "bigint": t.Type = 0x26; t.Length = 8; break;
                case "xml": t.Type = 0xF1; t.Length = 0xFFFF; break;
                case "varbinary":
                    t.Type = 0xA5; t.Length = max ? 0xFFFF : n; break;
                default: // nvarchar (and the other character types, sent as nvarchar)
                    t.Type = 0xE7; t.Length = max || n > 4000 ? 0xFFFF : n * 2; break;
            }
            return t;
        }

        public string SqliteType
        {
            get
            {
                switch (Type)
                {
                    case 0x26: return "INTEGER";
                    case 0xA5: return "BLOB";
                    default: return "TEXT COLLATE NOCASE"; // SQL Server's default collation ignores case
                }
            }
        }
    }

    public class Table
    {
        public string Name;
        public List<TdsType> Columns = new List<TdsType>();
        public TdsType Key;
    }

    /// <summary>The server: one thread and one SQLite connection per TDS connection.</summary>
    public class TdsServer
    {
        readonly int _port;
        readonly string _dbFile;
        TcpListener _listener;
        readonly List<Session> _sessions = new List<Session>();
        internal readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Procedures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> ValueAsText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public TdsServer(int port, string schemaPath)
        {
            _port = port;
            _dbFile = Path.Combine(Path.GetTempPath(), "SqlServerStandIn-" + port + ".db"); // emptied on Start
            ReadSchema(File.ReadAllText(schemaPath));
        }

        public void Start()
        {
            DeleteDatabase();
            using (var db = OpenDatabase())
            {
                Exec(db, "PRAGMA journal_mode=WAL");
                foreach (Table t in Tables.Values)
                    Exec(db, "CREATE TABLE " + Quote(t.Name) + " (" + string.Join(", ", t.Columns.Select(c =>
                        Quote(c.Name) + " " + c.SqliteType + (c.Nullable ? "" : " NOT NULL")
                        + (c == t.Key ? " PRIMARY KEY" + (c.Identity ? " AUTOINCREMENT" : "") : ""))) + ")");
            }
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "SqlServerStandIn" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_sessions) foreach (Session s in _sessions.ToArray()) s.Close();
            DeleteDatabase();
        }

        void DeleteDatabase()
        {
            foreach (string suffix in new[] { "", "-wal", "-shm" })
                try { File.Delete(_dbFile + suffix); } catch (IOException) { }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    var session = new Session(this, client);
                    lock (_sessions) _sessions.Add(session);
                    new Thread(() => { session.Run(); lock (_sessions) _sessions.Remove(session); }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // Stop
            catch (ObjectDisposedException) { }
        }

        // The repository's 001_WelroTraBusinessLayer/sql/WelroTra.sql, looked for in dir and the folders above it.
        public static string FindSchema(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            {
                string path = Path.Combine(d.FullName, "001_WelroTraBusinessLayer", "sql", "WelroTra.sql");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("001_WelroTraBusinessLayer/sql/WelroTra.sql not found; pass the schema path");
        }

        // WAL lets readers and one writer work side by side; a writer waits for another up to the busy timeout.
        internal SqliteConnection OpenDatabase()
        {
            var db = new SqliteConnection("Data Source=" + _dbFile);
            db.Open();
            Exec(db, "PRAGMA busy_timeout=10000");
            return db;
        }

        internal static int Exec(SqliteConnection db, string sql)
        {
            using (var cmd = new SqliteCommand(sql, db)) return cmd.ExecuteNonQuery();
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static readonly Regex CreateTable = new Regex(@"CREATE\s+TABLE\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex ColumnDef = new Regex(@"^\[?(\w+)\]?\s+\[?(\w+)\]?\s*(?:\(\s*(\w+)\s*(?:,\s*\d+\s*)?\))?(.*)$", RegexOptions.Singleline);
        static readonly Regex TableKey = new Regex(@"PRIMARY\s+KEY\s*(?:NONCLUSTERED|CLUSTERED)?\s*\(\s*\[?(\w+)\]?", RegexOptions.IgnoreCase);
        static readonly Regex CreateProc = new Regex(@"CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase);

        // Batches are separated by GO lines; comments are dropped first.
        void ReadSchema(string sql)
        {
            sql = Regex.Replace(sql, @"--[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (!CreateProc.IsMatch(batch))
                    foreach (Match m in CreateTable.Matches(batch))
                        ReadTable(m.Groups[1].Value, batch.Substring(m.Index + m.Length));
                foreach (Match p in CreateProc.Matches(batch))
                {
                    Procedures.Add(p.Groups[1].Value);
                    if (Regex.IsMatch(batch, @"@Value\s+nvarchar", RegexOptions.IgnoreCase)) ValueAsText.Add(p.Groups[1].Value);
                }
            }
        }

        void ReadTable(string name, string body)
        {
            var table = new Table { Name = name };
            foreach (string part in SplitTopLevel(body))
            {
                string def = part.Trim();
                Match k = TableKey.Match(def);
                if (Regex.IsMatch(def, @"^(CONSTRAINT|PRIMARY\s+KEY)\b", RegexOptions.IgnoreCase))
                {
                    if (k.Success) table.Key = table.Columns.First(c => c.Name.Equals(k.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    continue;
                }
                Match m = ColumnDef.Match(def);
                if (!m.Success) continue;
                string rest = m.Groups[4].Value.ToUpperInvariant();
                TdsType col = TdsType.FromSql(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
                col.Identity = rest.Contains("IDENTITY");
                col.Nullable = !Regex.IsMatch(rest, @"NOT\s+NULL|PRIMARY\s+KEY");
                if (rest.Contains("PRIMARY")) table.Key = col;
                table.Columns.Add(col);
            }
            Tables[name] = table;
        }

        // The column definitions: the text up to the parenthesis that closes the table's, split at its commas.
        static IEnumerable<string> SplitTopLevel(string body)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth < 0) { body = body.Substring(0, i); break; }
                else if (body[i] == ',' && depth == 0) { yield return body.Substring(start, i - start); start = i + 1; }
            }
            yield return body.Substring(start);
        }
    }
}
