// A stand-in for Microsoft SQL Server (see TdsServer.cs), not the real thing: the stored procedures. Each one
// the schema declares is named <Table>_<Op>; the stand-in does on SQLite what the schema's procedure of that Op
// does, with the values bound as parameters and the caller's where and sort text put in as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The schema's procedure bodies are never run; the SQL is built here from the table's columns
    /// for the Op after the last underscore. A body that does more than its Op's pattern therefore
    /// acts here as the bare pattern, unlike SQL Server, which runs the body as written.
    /// </summary>
    class Procedures
    {
        readonly TdsServer _server;
        readonly SqliteConnection _db;
        string _name;
        Dictionary<string, Param> _params;

        public Procedures(TdsServer server, SqliteConnection db)
        {
            _server = server;
            _db = db;
        }

        public Result Run(string name, List<Param> ps)
        {
            // The database and schema parts of the name are dropped, so any prefix finds the same
            // procedure, unlike SQL Server, which looks the name up in the given database and
            // schema.
            _name = name.Split('.').Last().Trim('[', ']');
            int cut = _name.LastIndexOf('_');
            Table t;
            if (!_server.Procedures.Contains(_name) || cut < 0 || !_server.Tables.TryGetValue(_name.Substring(0, cut), out t))
                throw new SqlFault(2812, "Could not find stored procedure '" + name + "'.");
            // The schema's procedures declare no defaults, so a parameter sent as DEFAULT counts as not supplied.
            _params = ps.Where(p => !p.Default).ToDictionary(p => p.Name.TrimStart('@'), StringComparer.OrdinalIgnoreCase);

            string table = Q(t.Name), all = string.Join(", ", t.Columns.Select(c => Q(c.Name)));
            List<TdsType> values = t.Columns.Where(c => !c.Identity).ToList();
            string byKey = " WHERE " + Q(t.Key.Name) + " = @" + t.Key.Name;
            string set = " SET " + string.Join(", ", t.Columns.Where(c => c != t.Key).Select(c => Q(c.Name) + " = @" + c.Name));
            switch (_name.Substring(cut + 1))
            {
                case "Insert":
                    Need(values.Select(c => c.Name));
                    long count = Exec("INSERT INTO " + table + " (" + string.Join(", ", values.Select(c => Q(c.Name)))
                        + ") VALUES (" + string.Join(", ", values.Select(c => "@" + c.Name)) + ")");
                    TdsType identity = t.Columns.FirstOrDefault(c => c.Identity);
                    Param id;
                    if (identity != null && _params.TryGetValue(identity.Name, out id) && id.Output)
                        id.Value = Query(null, "SELECT last_insert_rowid()").Rows[0][0]; // SCOPE_IDENTITY()
                    return Count(0xC3, count);
                case "Update":
                    Need(t.Columns.Select(c => c.Name));
                    return Count(0xC5, Exec("UPDATE " + table + set + byKey));
                case "UpdateByCommand":
                    Need(t.Columns.Select(c => c.Name).Concat(new[] { "Where" }));
                    return Count(0xC5, Exec("UPDATE " + table + set + " WHERE " + Text("Where")));
                case "SelectByPrimaryKey":
                    Need(new[] { t.Key.Name });
                    return Query(t.Columns, "SELECT " + all + " FROM " + table + byKey);
                case "SelectAll":
                    return Query(t.Columns, "SELECT " + all + " FROM " + table);
                case "SelectByField":
                    return Query(t.Columns, "SELECT " + all + " FROM " + table + " WHERE " + Q(Field(t).Name) + " = @Value");
                case "DeleteByPrimaryKey":
                    Need(new[] { t.Key.Name });
                    return Count(0xC4, Exec("DELETE FROM " + table + byKey));
                case "DeleteByField":
                    return Count(0xC4, Exec("DELETE FROM " + table + " WHERE " + Q(Field(t).Name) + " = @Value"));
                case "DeleteByCommand":
                    Need(new[] { "Where" });
                    return Count(0xC4, Exec("DELETE FROM " + table + Clause(" WHERE ", "Where")));
                case "NextByField":
                    Need(new[] { "Where" });
                    TdsType field = Field(t);
                    // ISNULL(MAX(column), 0) + 1 is an int, or a bigint for a bigint column; it has no column name.
                    var next = new TdsType { Name = "", Type = 0x26, Length = field.Type == 0x26 && field.Length == 8 ? 8 : 4 };
                    return Query(new List<TdsType> { next }, "SELECT IFNULL(MAX(" + Q(field.Name) + "), 0) + 1 FROM " + table + Clause(" WHERE ", "Where"));
                case "SelectByCommand":
                    Need(new[] { "Where", "SQLSort" });
                    return Query(t.Columns, "SELECT " + all + " FROM " + table + Clause(" WHERE ", "Where") + Clause(" ORDER BY ", "SQLSort"));
                default:
                    throw new SqlFault(2812, "Could not find stored procedure '" + name + "'.");
            }
        }

        void Need(IEnumerable<string> names)
        {
            foreach (string n in names)
                if (!_params.ContainsKey(n))
                    throw new SqlFault(201, "Procedure or function '" + _name + "' expects parameter '@" + n + "', which was not supplied.");
        }

        // @FieldName names the column (QUOTENAME in the schema); @Value is compared as a parameter, as text where
        // the procedure declares it nvarchar (SQL Server converts it; the column's affinity converts it back here).
        TdsType Field(Table t)
        {
            Need(_name.EndsWith("NextByField") ? new[] { "FieldName" } : new[] { "FieldName", "Value" });
            Param value;
            if (_server.ValueAsText.Contains(_name) && _params.TryGetValue("Value", out value) && value.Value != null)
                value.Value = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            string name = Text("FieldName");
            TdsType column = t.Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (column == null) throw new SqlFault(207, "Invalid column name '" + name + "'.");
            return column;
        }

        string Text(string name)
        {
            return Convert.ToString(_params[name].Value) ?? "";
        }

        // The caller's text after the keyword, only when there is some.
        string Clause(string keyword, string name)
        {
            string text = Text(name);
            return text.Trim().Length == 0 ? "" : keyword + text;
        }

        SqliteCommand Command(string sql)
        {
            var cmd = new SqliteCommand(sql, _db);
            foreach (Param p in _params.Values)
                if (Regex.IsMatch(sql, p.Name + @"\b"))
                    cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
            return cmd;
        }

        int Exec(string sql)
        {
            using (SqliteCommand cmd = Command(sql)) return cmd.ExecuteNonQuery();
        }

        Result Query(List<TdsType> columns, string sql)
        {
            var rows = new List<object[]>();
            using (SqliteCommand cmd = Command(sql))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return new Result { Columns = columns, Rows = rows, Command = 0xC1, Count = rows.Count };
        }

        static Result Count(ushort command, long count)
        {
            return new Result { Command = command, Count = count };
        }

        static string Q(string name)
        {
            return TdsServer.Quote(name);
        }
    }
}
