// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that answers only what SqlClient sends
// for this library: PRELOGIN without encryption, LOGIN7, begin/commit/rollback, the procedure
// InsertAlarmsAndEvents with its table-valued parameters @Alarms and @Events, and the GetRowCount
// statement through sp_executesql. Rows are kept in memory, per database, and printed when stored.
// Anything else gets a SQL Server error.
namespace SqlServerStandIn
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

    public class TdsServer : IDisposable
    {
        public const string AlarmsTable = "aahEventStorage.Alarms";
        public const string EventsTable = "aahEventStorage.Events";

        // The user-defined table types of the procedure. SqlClient sends table-valued columns by
        // position, so their names come from here.
        private static readonly string[] AlarmColumns =
        {
            "AlarmGuid", "AlarmHandle", "ProviderName", "ProviderType", "GroupName", "TagName", "TagType", "LoggingNode", "IsActive",
            "TimeDelay", "CauseDescription", "AlarmClass", "AlarmType", "Priority", "Limit", "AlarmValue", "LimitString", "ValueString",
            "AlarmTimeStamp", "AlarmTimeFracSec", "AlarmTimezoneoffset", "AlarmDaylightadjustment", "User1", "User2", "User3", "OperatorName",
            "OperatorNode", "AlarmTransition", "AlarmState", "OutstandingACKs", "Comment", "Cookie", "UnACKDuration", "OperatorFullName", "OperatorDomain",
        };

        private static readonly string[] EventColumns =
        {
            "EventGuid", "ProviderName", "ProviderType", "GroupName", "TagName", "EventClass", "EventType", "EventState", "EventPriority",
            "EventValue", "EventLimit", "ValueString", "LimitString", "EventTimeStamp", "EventTimeFracSec", "EventTimeZoneOffset",
            "EventDaylightAdjustment", "OperatorName", "OperatorNode", "Comment", "User1", "User2", "User3", "OperatorFullName", "OperatorDomain",
        };

        private readonly TcpListener listener;
        private readonly Dictionary<string, List<Dictionary<string, object>>> tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly Queue<int> insertErrors = new Queue<int>();
        private int inserts;
        private long lastTransaction;

        public TdsServer(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        /// <summary>Gets how many calls of InsertAlarmsAndEvents arrived.</summary>
        public int Inserts
        {
            get { return this.inserts; }
        }

        /// <summary>Answers the next calls of InsertAlarmsAndEvents with these error numbers, one a call,
        /// as a server does on a timeout (-2) or a deadlock (1205); a 0 lets its call store its rows.</summary>
        public void FailInserts(params int[] numbers)
        {
            lock (this.insertErrors)
            {
                Array.ForEach(numbers, this.insertErrors.Enqueue);
            }
        }

        /// <summary>The stored rows of a table of a database, each as column name and value.</summary>
        public List<Dictionary<string, object>> Rows(string database, string table)
        {
            lock (this.tables)
            {
                List<Dictionary<string, object>> rows;
                return this.tables.TryGetValue(database + "|" + table, out rows) ? rows.ToList() : new List<Dictionary<string, object>>();
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
            lock (this.clients)
            {
                this.clients.ForEach(c => c.Close());
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Send(Stream stream, byte[] payload, int packetSize)
        {
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += packetSize - 8)
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 0x33;
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
            }
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Writes an ENVCHANGE; unit is 2 where its values are counted in characters, 1 in bytes.</summary>
        private static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue, int unit)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)(newValue.Length / unit));
            w.Write(newValue);
            w.Write((byte)(oldValue.Length / unit));
            w.Write(oldValue);
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void WriteProcDone(BinaryWriter w, long count)
        {
            w.Write((byte)0x79);
            w.Write(0);
            WriteDone(w, 0xFE, 0x10, count);
        }

        private static void WriteError(BinaryWriter w, int number, string message)
        {
            var body = new MemoryStream();
            var b = new BinaryWriter(body);
            b.Write(number);
            b.Write((byte)1);
            b.Write((byte)16);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(b, "SqlServerStandIn");
            WriteBVarChar(b, string.Empty);
            b.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
            WriteDone(w, 0xFD, 0x02, 0);
        }

        private static byte[] Prelogin()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
            byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var payload = new List<byte>();
            int offset = (data.Length * 5) + 1;
            for (int option = 0; option < data.Length; offset += data[option].Length, option++)
            {
                payload.AddRange(new[] { (byte)option, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[option].Length });
            }

            payload.Add(0xFF);
            payload.AddRange(data.SelectMany(d => d));
            return payload.ToArray();
        }

        private static string TableName(string name, string database)
        {
            // "[db].[table]" or "table", each part in brackets or not.
            var parts = Regex.Matches(name ?? string.Empty, @"\[([^\]]*)\]|([^.\[\]]+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            return parts.Count == 2 ? parts[0] + "|" + parts[1] : parts.Count == 1 ? database + "|" + parts[0] : null;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = this.listener.AcceptTcpClient();
                    lock (this.clients)
                    {
                        this.clients.Add(client);
                    }

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var session = new Session { Database = "master", PacketSize = 4096 };
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        var r = new TdsReader(message);
                        try
                        {
                            this.Handle(type, r, w, session);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            reply.SetLength(0);
                            WriteError(w, 50000, "The stand-in could not read the request: " + ex.Message);
                        }

                        Send(stream, reply.ToArray(), session.PacketSize);
                    }
                }
            }
            catch (IOException)
            {
                // The client or the server closed the connection.
            }
            catch (ObjectDisposedException)
            {
                // The server was stopped.
            }
            finally
            {
                lock (this.clients)
                {
                    this.clients.Remove(client);
                }
            }
        }

        private void Handle(byte type, TdsReader r, BinaryWriter w, Session session)
        {
            switch (type)
            {
                case 0x12:
                    w.Write(Prelogin());
                    break;
                case 0x10:
                    this.Login(r, w, session);
                    break;
                case 0x0E:
                    this.Transaction(r, w, session);
                    break;
                case 0x03:
                    this.Rpc(r, w, session);
                    break;
                default:
                    // SQL batches and every other request type are refused with 2812, unlike SQL
                    // Server, which runs them.
                    WriteError(w, 2812, string.Format("Could not find stored procedure for a request of type {0}.", type));
                    break;
            }
        }

        private void Login(TdsReader r, BinaryWriter w, Session session)
        {
            // Only the packet size and the database are read from LOGIN7, so any user name and
            // password are accepted, unlike SQL Server, which checks them and fails the login
            // otherwise.
            r.Position = 8;
            int packetSize = r.ReadInt32();
            r.Position = 68;
            int offset = r.ReadUInt16(), length = r.ReadUInt16();
            r.Position = offset;
            string database = r.ReadChars(length);
            // Any database name is taken as it is, and its tables appear in memory on first store;
            // SQL Server fails the login when the requested database does not exist.
            session.Database = database.Length > 0 ? database : "master";

            WriteEnvChange(w, 1, Encoding.Unicode.GetBytes(session.Database), Encoding.Unicode.GetBytes("master"), 2);
            WriteEnvChange(w, 7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0], 1);

            var ack = new MemoryStream();
            var a = new BinaryWriter(ack);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(a, "SqlServerStandIn");
            a.Write(new byte[] { 16, 0, 0, 0 });
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());

            session.PacketSize = packetSize >= 512 && packetSize <= 32767 ? packetSize : 4096;
            string size = session.PacketSize.ToString();
            WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(size), Encoding.Unicode.GetBytes(size), 2);
            WriteDone(w, 0xFD, 0, 0);
        }

        private void Transaction(TdsReader r, BinaryWriter w, Session session)
        {
            r.SkipAllHeaders();
            int request = r.ReadUInt16();
            if (request == 5)
            {
                session.Transaction = BitConverter.GetBytes(Interlocked.Increment(ref this.lastTransaction));
                session.Pending = new List<KeyValuePair<string, Dictionary<string, object>>>();
                WriteEnvChange(w, 8, session.Transaction, new byte[0], 1);
            }
            else if ((request == 7 || request == 8) && session.Transaction != null)
            {
                if (request == 7)
                {
                    this.Store(session.Pending);
                }

                WriteEnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[0], session.Transaction, 1);
                session.Transaction = null;
                session.Pending = null;
            }
            else
            {
                WriteError(w, 3902, "The transaction request has no corresponding transaction.");
                return;
            }

            WriteDone(w, 0xFD, 0, 0);
        }

        private void Rpc(TdsReader r, BinaryWriter w, Session session)
        {
            r.SkipAllHeaders();
            int nameLength = r.ReadUInt16();
            // Of the numbered system procedures only 10 is known; others, which SQL Server runs,
            // become "#id" here and get error 2812.
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#id") : r.ReadChars(nameLength);
            r.ReadUInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (r.Position < r.Length)
            {
                string name = r.ReadChars(r.ReadByte());
                r.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(name, r.ReadValue(r.ReadTypeInfo())));
            }

            if (procedure.Split('.').Last().Trim('[', ']').Equals("InsertAlarmsAndEvents", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Increment(ref this.inserts);
                lock (this.insertErrors)
                {
                    int number = this.insertErrors.Count > 0 ? this.insertErrors.Dequeue() : 0;
                    if (number != 0)
                    {
                        // The failed call leaves the session's transaction and pending rows as
                        // they were, so a later commit still stores the earlier rows; SQL Server
                        // rolls the whole transaction back when it chooses the session as a
                        // deadlock victim (1205).
                        WriteError(w, number, "InsertAlarmsAndEvents failed with error " + number + ".");
                        return;
                    }
                }

                var rows = new List<KeyValuePair<string, Dictionary<string, object>>>();
                foreach (var parameter in parameters)
                {
                    bool alarms = parameter.Key.Equals("@Alarms", StringComparison.OrdinalIgnoreCase);
                    var table = parameter.Value as Tvp;
                    if (table == null || !(alarms || parameter.Key.Equals("@Events", StringComparison.OrdinalIgnoreCase)))
                    {
                        WriteError(w, 8144, "Procedure InsertAlarmsAndEvents has no table-valued parameter " + parameter.Key + ".");
                        return;
                    }

                    var columns = alarms ? AlarmColumns : EventColumns;
                    if (table.Rows.Count > 0 && table.Columns != columns.Length)
                    {
                        WriteError(w, 8047, string.Format("The table-valued parameter {0} has {1} columns; its type has {2}.", parameter.Key, table.Columns, columns.Length));
                        return;
                    }

                    string key = session.Database + "|" + (alarms ? AlarmsTable : EventsTable);
                    rows.AddRange(table.Rows.Select(values => new KeyValuePair<string, Dictionary<string, object>>(key, columns.Zip(values, (c, v) => new { c, v }).ToDictionary(x => x.c, x => x.v))));
                }

                if (session.Pending != null)
                {
                    session.Pending.AddRange(rows);
                }
                else
                {
                    this.Store(rows);
                }

                WriteProcDone(w, rows.Count);
            }
            else if (procedure == "sp_executesql" && parameters.Count > 2 && Regex.IsMatch(parameters[0].Value as string ?? string.Empty, @"^SELECT rows FROM sys\.partitions WHERE \(\[object_id\] = OBJECT_ID\(@TableName\) AND \(\[index_id\] < 2\)\);$"))
            {
                var tableName = parameters.FirstOrDefault(p => p.Key.Equals("@TableName", StringComparison.OrdinalIgnoreCase)).Value as string;
                string key = TableName(tableName, session.Database);
                w.Write((byte)0x81);
                w.Write((ushort)1);
                w.Write(0);
                w.Write((ushort)1);
                w.Write(new byte[] { 0x26, 8 });
                WriteBVarChar(w, "rows");
                // A table is known only after rows have been stored in it, so before the first
                // insert this query returns no row, where SQL Server returns one row with the
                // existing table's count of 0.
                int found = 0;
                lock (this.tables)
                {
                    List<Dictionary<string, object>> rows;
                    if (key != null && this.tables.TryGetValue(key, out rows))
                    {
                        w.Write((byte)0xD1);
                        w.Write((byte)8);
                        w.Write((long)rows.Count);
                        found = 1;
                    }
                }

                WriteDone(w, 0xFF, 0x11, found);
                WriteProcDone(w, 0);
            }
            else
            {
                WriteError(w, 2812, "Could not find stored procedure '" + procedure + "'.");
            }
        }

        private void Store(List<KeyValuePair<string, Dictionary<string, object>>> rows)
        {
            lock (this.tables)
            {
                foreach (var row in rows)
                {
                    List<Dictionary<string, object>> table;
                    if (!this.tables.TryGetValue(row.Key, out table))
                    {
                        this.tables[row.Key] = table = new List<Dictionary<string, object>>();
                    }

                    table.Add(row.Value);
                    Console.WriteLine("[{0}]: {1}", row.Key.Replace("|", "].["), string.Join(", ", row.Value.Select(c => c.Key + "=" + (c.Value ?? "NULL"))));
                }
            }
        }

        private class Session
        {
            public string Database { get; set; }

            public int PacketSize { get; set; }

            public byte[] Transaction { get; set; }

            public List<KeyValuePair<string, Dictionary<string, object>>> Pending { get; set; }
        }

        private class Tvp
        {
            public int Columns { get; set; }

            public List<object[]> Rows { get; } = new List<object[]>();
        }

        private class TdsReader
        {
            private readonly byte[] data;

            public TdsReader(byte[] data)
            {
                this.data = data;
            }

            public int Position { get; set; }

            public int Length
            {
                get { return this.data.Length; }
            }

            public byte ReadByte()
            {
                return this.data[this.Position++];
            }

            public int ReadUInt16()
            {
                return this.ReadByte() | (this.ReadByte() << 8);
            }

            public int ReadInt32()
            {
                return this.ReadUInt16() | (this.ReadUInt16() << 16);
            }

            public byte[] ReadBytes(int count)
            {
                var bytes = new byte[count];
                Buffer.BlockCopy(this.data, this.Position, bytes, 0, count);
                this.Position += count;
                return bytes;
            }

            public string ReadChars(int count)
            {
                return Encoding.Unicode.GetString(this.ReadBytes(2 * count));
            }

            public void SkipAllHeaders()
            {
                this.Position = this.ReadInt32();
            }

            /// <summary>Reads a TYPE_INFO: the type byte, then its length and collation where it has them.</summary>
            public int[] ReadTypeInfo()
            {
                int type = this.ReadByte();
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x68: // BITN
                    case 0x6D: // FLTN
                    case 0x6F: // DATETIMN
                    case 0x2A: // DATETIME2N, with its scale
                        return new[] { type, this.ReadByte() };
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                        var info = new[] { type, this.ReadUInt16() };
                        this.ReadBytes(5);
                        return info;
                    case 0xF3: // TVP
                        this.ReadChars(this.ReadByte());
                        this.ReadChars(this.ReadByte());
                        this.ReadChars(this.ReadByte());
                        return new[] { type };
                    default:
                        throw new NotSupportedException("type 0x" + type.ToString("X2"));
                }
            }

            public object ReadValue(int[] info)
            {
                if (info[0] == 0xF3)
                {
                    return this.ReadTvp();
                }

                if (info[0] == 0xE7 || info[0] == 0xEF)
                {
                    return info[1] == 0xFFFF ? this.ReadPlp() : this.ReadString(this.ReadUInt16());
                }

                int length = this.ReadByte();
                var bytes = this.ReadBytes(length);
                if (length == 0)
                {
                    return null;
                }

                switch (info[0])
                {
                    case 0x68:
                        return bytes[0] != 0;
                    case 0x6D:
                        return BitConverter.ToDouble(bytes, 0);
                    case 0x2A:
                        long time = 0;
                        for (int i = length - 4; i >= 0; i--)
                        {
                            time = (time << 8) | bytes[i];
                        }

                        int days = bytes[length - 3] | (bytes[length - 2] << 8) | (bytes[length - 1] << 16);
                        return new DateTime(days * TimeSpan.TicksPerDay + (time * (long)Math.Pow(10, 7 - info[1])));
                    case 0x6F:
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                    default:
                        return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                }
            }

            private string ReadString(int length)
            {
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(this.ReadBytes(length));
            }

            private string ReadPlp()
            {
                // The total length (or "unknown"), then chunks, each with its length, up to a chunk of 0.
                if (BitConverter.ToUInt64(this.ReadBytes(8), 0) == ulong.MaxValue)
                {
                    return null;
                }

                var text = new StringBuilder();
                for (int chunk; (chunk = this.ReadInt32()) > 0;)
                {
                    text.Append(Encoding.Unicode.GetString(this.ReadBytes(chunk)));
                }

                return text.ToString();
            }

            private Tvp ReadTvp()
            {
                var table = new Tvp();
                int count = this.ReadUInt16();
                var columns = new List<int[]>();
                for (int i = 0; count != 0xFFFF && i < count; i++)
                {
                    this.ReadBytes(6);
                    columns.Add(this.ReadTypeInfo());
                    this.ReadChars(this.ReadByte());
                }

                table.Columns = columns.Count;
                for (int token; (token = this.ReadByte()) != 0;)
                {
                    // TVP_ORDER_UNIQUE (3 bytes a column) or TVP_COLUMN_ORDERING (2 bytes a column).
                    this.ReadBytes(this.ReadUInt16() * (token == 0x10 ? 3 : 2));
                }

                while (this.ReadByte() == 0x01)
                {
                    table.Rows.Add(columns.Select(this.ReadValue).ToArray());
                }

                return table;
            }
        }
    }
}
