// STAND-IN: a small local replacement for RK7's MS SQL Server database and RK7's XML interface. It is
// not SQL Server: it speaks just enough TDS (no encryption) for System.Data.SqlClient to log in and
// run queries, and hands the SQL on to SQLite (Mono.Data.Sqlite). Each NAME.db file in the data folder
// is one database named NAME; master lists them in sys.databases. The XML interface answers
// GetRefData from the tables of one of those databases. Written from WebRepSyncService's calls alone.
// Usage: mono Rk7Server.exe TDS_PORT XML_PORT DATA_FOLDER SQL_USER SQL_PASSWORD XML_USER XML_PASSWORD REF_DATABASE
//        mono Rk7Server.exe --load DB_FILE SCRIPT.sql...   (runs SQL scripts into a database file)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Mono.Data.Sqlite;

namespace Rk7Server
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static string _dataDir, _sqlUser, _sqlPassword, _xmlUser, _xmlPassword, _refDatabase;

        public static void Main(string[] args)
        {
            if (args[0] == "--load")
            {
                using (var conn = Open(args[1]))
                    foreach (string script in args.Skip(2))
                        using (var cmd = new SqliteCommand(File.ReadAllText(script, Encoding.UTF8), conn)) cmd.ExecuteNonQuery();
                return;
            }
            int tdsPort = Convert.ToInt32(args[0]), xmlPort = Convert.ToInt32(args[1]);
            _dataDir = args[2]; _sqlUser = args[3]; _sqlPassword = args[4]; _xmlUser = args[5]; _xmlPassword = args[6]; _refDatabase = args[7];

            var xml = new HttpListener();
            xml.Prefixes.Add($"http://127.0.0.1:{xmlPort}/");
            xml.Start();
            new Thread(() => { while (true) HandleXml(xml.GetContext()); }) { IsBackground = true }.Start();

            var tds = new TcpListener(IPAddress.Loopback, tdsPort);
            tds.Start();
            Console.WriteLine($"Rk7Server stand-in: TDS on 127.0.0.1:{tdsPort}, XML interface on http://127.0.0.1:{xmlPort}/rk7api/v0/xmlinterface.xml");
            while (true)
            {
                var client = tds.AcceptTcpClient();
                new Thread(() => ServeTds(client)) { IsBackground = true }.Start();
            }
        }

        #region TDS
        private static void ServeTds(TcpClient client)
        {
            string database = null;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (true)
                    {
                        byte type;
                        byte[] msg = ReadMessage(stream, out type);
                        if (msg == null) return;
                        var resp = new MemoryStream();
                        var w = new BinaryWriter(resp);
                        if (type == 0x12) WritePrelogin(w);
                        else if (type == 0x10) database = Login(msg, w);
                        else if (type == 0x01 || type == 0x03) Execute(database, type == 0x03, msg, w);
                        else WriteDone(w, 0xFD, type == 0x06 ? 0x20 : 0, 0, 0);
                        Send(stream, resp.ToArray());
                        if (type == 0x10 && database == null) return;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.WriteLine("TDS session error: " + ex.Message); }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var msg = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                msg.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8), 0, (header[2] << 8 | header[3]) - 8);
                if ((header[1] & 0x01) != 0) return msg.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buf = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buf, read, count - read)) == 0) return null;
            return buf;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk == data.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)(chunk + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, chunk);
                offset += chunk;
            } while (offset < data.Length);
        }

        private static void WritePrelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then the terminator.
            var options = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        /// <summary>Checks LOGIN7 and writes its answer; returns the database, or null when the login failed.</summary>
        private static string Login(byte[] msg, BinaryWriter w)
        {
            Func<int, string> field = pos => Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, pos), BitConverter.ToUInt16(msg, pos + 2) * 2);
            string user = field(40), database = field(68);
            // LOGIN7 sends each password byte with its nibbles swapped and XORed with 0xA5.
            byte[] pwd = Encoding.Unicode.GetBytes(field(44)).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            string password = Encoding.Unicode.GetString(pwd);
            // An empty database name always means master here, while SQL Server uses the login's
            // default database.
            if (database == "") database = "master";

            // Only the one SQL login given on the command line is accepted; integrated (Windows)
            // authentication, which SQL Server supports, is not handled and ends in this login
            // error.
            if (user != _sqlUser || password != _sqlPassword)
                return LoginError(w, 18456, 14, $"Login failed for user '{user}'.");
            if (database != "master" && DatabaseFile(database) == null)
                return LoginError(w, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");

            WriteEnvChange(w, 1, database, "master");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            WriteEnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            const string progName = "Rk7Server stand-in";
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + progName.Length * 2 + 4));
            w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 0x04 });
            WriteBVarChar(w, progName);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(w, 0xFD, 0, 0, 0);
            return database;
        }

        private static string LoginError(BinaryWriter w, int number, byte severity, string message)
        {
            WriteError(w, number, severity, message);
            WriteDone(w, 0xFD, 0x02, 0, 0);
            return null;
        }

        /// <summary>Runs a SQL batch, or an sp_executesql RPC with its NVARCHAR parameters, on SQLite.</summary>
        private static void Execute(string database, bool rpc, byte[] msg, BinaryWriter w)
        {
            int pos = (int)BitConverter.ToUInt32(msg, 0);
            string sql;
            var parameters = new List<KeyValuePair<string, string>>();
            if (!rpc)
                sql = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
            else
            {
                int nameLength = BitConverter.ToUInt16(msg, pos);
                // Any RPC is taken as sp_executesql: the procedure name or id is skipped
                // unchecked, so a call to another procedure would have its first parameter run as
                // SQL, unlike SQL Server.
                pos += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
                while (pos < msg.Length)
                {
                    string name = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
                    pos += 1 + msg[pos] * 2 + 1;
                    // Only NVARCHAR parameters are read, where SQL Server takes every type; this
                    // throw happens before the try below, so ServeTds logs it and drops the
                    // session with no reply.
                    if (msg[pos] != 0xE7) throw new NotSupportedException("parameter type 0x" + msg[pos].ToString("X2"));
                    bool plp = BitConverter.ToUInt16(msg, pos + 1) == 0xFFFF;
                    pos += 1 + 2 + 5;
                    parameters.Add(new KeyValuePair<string, string>(name, ReadNVarChar(msg, ref pos, plp)));
                }
                sql = parameters[0].Value;
                // The second parameter, the declaration list, is dropped, and the declared types
                // are ignored: every value is bound to SQLite as text, while SQL Server converts
                // each one to its declared type.
                parameters = parameters.Skip(2).ToList();
            }

            var names = new List<string>();
            var rows = new List<object[]>();
            try
            {
                // Unlike a SQL Server session, each batch gets a fresh SQLite connection, so
                // temporary tables, variables, SET options and open transactions from one batch
                // are gone in the next.
                using (var conn = OpenDatabase(database))
                using (var cmd = new SqliteCommand(Rewrite(sql, database), conn))
                {
                    foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, (object)p.Value ?? DBNull.Value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++) names.Add(reader.GetName(i));
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is reported as error 50000, severity 16, with SQLite's message,
                // not with SQL Server's own error numbers.
                WriteError(w, 50000, 16, ex.Message);
                WriteDone(w, 0xFD, 0x02, 0, 0);
                return;
            }
            if (names.Count > 0) WriteRows(w, names, rows);
            if (rpc)
            {
                WriteDone(w, 0xFF, 0x10, 0xC1, rows.Count);
                w.Write((byte)0x79); w.Write(0);
                WriteDone(w, 0xFE, 0, 0xE0, 0);
            }
            else WriteDone(w, 0xFD, 0x10, 0xC1, rows.Count);
        }

        private static string ReadNVarChar(byte[] msg, ref int pos, bool plp)
        {
            if (!plp)
            {
                int length = BitConverter.ToUInt16(msg, pos);
                pos += 2;
                if (length == 0xFFFF) return null;
                pos += length;
                return Encoding.Unicode.GetString(msg, pos - length, length);
            }
            ulong total = BitConverter.ToUInt64(msg, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            var text = new StringBuilder();
            for (int chunk; (chunk = (int)BitConverter.ToUInt32(msg, pos)) > 0; pos += chunk)
            {
                pos += 4;
                text.Append(Encoding.Unicode.GetString(msg, pos, chunk));
            }
            pos += 4;
            return text.ToString();
        }

        /// <summary>The few T-SQL forms the service's queries use, in SQLite's words.</summary>
        private static string Rewrite(string sql, string database)
        {
            sql = Regex.Replace(sql, @"@@VERSION", "('Rk7Server stand-in on SQLite ' || sqlite_version())", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"DB_NAME\(\)", "'" + database.Replace("'", "''") + "'", RegexOptions.IgnoreCase);
            string limit = null;
            // TOP is removed wherever it appears, and one LIMIT is added at the end of the batch,
            // whereas SQL Server applies TOP to its own SELECT. For example, "SELECT TOP 5 name
            // FROM t;" becomes "SELECT name FROM t LIMIT 5". Only "TOP n" followed by whitespace
            // matches, so "TOP (n)" passes through unchanged.
            sql = Regex.Replace(sql, @"\bTOP\s+(\d+)\s", m => { limit = m.Groups[1].Value; return ""; }, RegexOptions.IgnoreCase);
            if (limit != null) sql = sql.TrimEnd().TrimEnd(';') + " LIMIT " + limit;
            // + next to a string literal joins strings.
            return Regex.Replace(sql, @"'\s*\+|\+\s*'", m => m.Value.Replace("+", "||"));
        }

        private static void WriteRows(BinaryWriter w, List<string> names, List<object[]> rows)
        {
            // Each column is typed from its values: text wins, then real, then integer; all-null is text.
            var types = new byte[names.Count];
            for (int c = 0; c < names.Count; c++)
            {
                var values = rows.Select(r => r[c]).Where(v => v != null && v != DBNull.Value).ToList();
                // Column types come from the returned values, not from declared types as in SQL
                // Server. Booleans go out as bigint, and a result with no rows sends every column
                // as nvarchar.
                types[c] = values.Count == 0 || values.Any(v => !IsNumber(v)) ? (byte)0xE7
                    : values.Any(v => v is double || v is float || v is decimal) ? (byte)0x6D : (byte)0x26;
            }
            w.Write((byte)0x81); w.Write((ushort)names.Count);
            for (int c = 0; c < names.Count; c++)
            {
                w.Write(0); w.Write((ushort)0x0001); w.Write(types[c]);
                if (types[c] == 0xE7) { w.Write((ushort)8000); w.Write(Collation); }
                else w.Write((byte)8);
                WriteBVarChar(w, names[c]);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < names.Count; c++)
                {
                    object v = row[c];
                    bool isNull = v == null || v == DBNull.Value;
                    if (types[c] == 0xE7)
                    {
                        if (isNull) { w.Write((ushort)0xFFFF); continue; }
                        string s = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                        byte[] b = Encoding.Unicode.GetBytes(s.Length > 4000 ? s.Substring(0, 4000) : s);
                        w.Write((ushort)b.Length); w.Write(b);
                    }
                    else if (isNull) w.Write((byte)0);
                    else if (types[c] == 0x6D) { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                    else { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
                }
            }
        }

        private static bool IsNumber(object v)
        {
            return v is long || v is int || v is short || v is byte || v is bool || v is double || v is float || v is decimal;
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2)); w.Write(type);
            WriteBVarChar(w, newValue);
            WriteBVarChar(w, oldValue);
        }

        private static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            const string server = "Rk7Server";
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number); w.Write((byte)1); w.Write(severity);
            w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, "");
            w.Write(1);
        }

        private static void WriteDone(BinaryWriter w, byte token, int status, int curCmd, long rowCount)
        {
            w.Write(token); w.Write((ushort)status); w.Write((ushort)curCmd); w.Write(rowCount);
        }

        private static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
        }
        #endregion

        #region SQLite
        private static SqliteConnection Open(string file)
        {
            var conn = new SqliteConnection("Data Source=" + file + ";Version=3");
            conn.Open();
            return conn;
        }

        private static string DatabaseFile(string name)
        {
            return Directory.GetFiles(_dataDir, "*.db").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens a database by name; master is an in-memory one whose sys.databases lists the .db files.</summary>
        private static SqliteConnection OpenDatabase(string name)
        {
            if (name != "master") return Open(DatabaseFile(name) ?? throw new InvalidOperationException($"Database '{name}' does not exist."));
            var conn = Open(":memory:");
            // This sys.databases has only the name and state_desc columns, with every row ONLINE,
            // unlike SQL Server's much wider view.
            using (var cmd = new SqliteCommand("ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (name TEXT, state_desc TEXT)", conn)) cmd.ExecuteNonQuery();
            foreach (string db in new[] { "master" }.Concat(Directory.GetFiles(_dataDir, "*.db").Select(Path.GetFileNameWithoutExtension)))
                using (var cmd = new SqliteCommand("INSERT INTO sys.databases VALUES (@name, 'ONLINE')", conn))
                {
                    cmd.Parameters.AddWithValue("@name", db);
                    cmd.ExecuteNonQuery();
                }
            return conn;
        }
        #endregion

        #region XML interface
        private static void HandleXml(HttpListenerContext ctx)
        {
            int status = 200;
            var doc = new XmlDocument();
            var result = doc.AppendChild(doc.CreateElement("RK7QueryResult")) as XmlElement;
            result.SetAttribute("ServerVersion", "Rk7Server stand-in");
            try
            {
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_xmlUser + ":" + _xmlPassword));
                if (ctx.Request.Url.AbsolutePath != "/rk7api/v0/xmlinterface.xml") status = 404;
                else if (ctx.Request.Headers["Authorization"] != expected) status = 401;
                if (status != 200) throw new UnauthorizedAccessException(status == 404 ? "Not Found" : "Unauthorized");

                var query = new XmlDocument();
                try { query.Load(ctx.Request.InputStream); }
                catch (XmlException ex)
                {
                    result.SetAttribute("Status", "Query Syntax Error");
                    result.SetAttribute("ErrorText", ex.Message);
                    return;
                }
                result.SetAttribute("Status", "Ok");
                foreach (XmlElement cmd in query.DocumentElement.GetElementsByTagName("RK7CMD"))
                {
                    var cr = (XmlElement)result.AppendChild(doc.CreateElement("CommandResult"));
                    cr.SetAttribute("CMD", cmd.GetAttribute("CMD"));
                    try
                    {
                        if (cmd.GetAttribute("CMD") != "GetRefData") throw new InvalidOperationException("Unknown command: " + cmd.GetAttribute("CMD"));
                        cr.AppendChild(RefData(doc, cmd.GetAttribute("RefName")));
                        cr.SetAttribute("Status", "Ok");
                    }
                    catch (Exception ex)
                    {
                        cr.SetAttribute("Status", "Error");
                        cr.SetAttribute("ErrorText", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (status == 200) status = 500;
                result.SetAttribute("Status", "Error");
                result.SetAttribute("ErrorText", ex.Message);
            }
            finally
            {
                byte[] b = Encoding.UTF8.GetBytes(doc.OuterXml);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {status}");
            }
        }

        /// <summary>The rows of reference X, which is table X (MenuItems is MENUITEMS), as Item elements.</summary>
        private static XmlElement RefData(XmlDocument doc, string refName)
        {
            var reference = doc.CreateElement("RK7Reference");
            reference.SetAttribute("Name", refName);
            var items = reference.AppendChild(doc.CreateElement("Items"));
            using (var conn = OpenDatabase(_refDatabase))
            {
                string table;
                using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND upper(name) = upper(@name)", conn))
                {
                    cmd.Parameters.AddWithValue("@name", refName);
                    table = cmd.ExecuteScalar() as string;
                }
                if (table == null) throw new InvalidOperationException("Unknown reference: " + refName);
                using (var cmd = new SqliteCommand($"SELECT * FROM \"{table}\"", conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var item = (XmlElement)items.AppendChild(doc.CreateElement("Item"));
                        for (int i = 0; i < reader.FieldCount; i++)
                            if (!reader.IsDBNull(i)) item.SetAttribute(reader.GetName(i), Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                    }
            }
            return reference;
        }
        #endregion
    }
}
