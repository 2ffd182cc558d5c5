// Stands in for SQL Server (the CMS and CPORT databases): a TDS 7.4 server on 127.0.0.1 that runs
// the stored procedures that TordaDor calls against the seed rows and the leads that it saves.

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TordaDor.Stubs
{
    /// <summary>
    /// Answers PRELOGIN, LOGIN7 and RPC (stored procedure) requests without encryption; each
    /// connection runs the procedures of the database that it logged in to.
    /// </summary>
    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly string[] IntColumns = { "InterestValue", "LeadID" };
        private const int PacketSize = 4096;
        private readonly Seed seed;

        public TdsServer(Seed seed)
        {
            this.seed = seed;
        }

        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            string database = "";
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12)
                        {
                            // PRELOGIN: no options, so the client asks for no encryption.
                            Send(stream, new byte[] { 0xFF });
                        }
                        else if (type == 0x10)
                        {
                            // Only the database name is read from LOGIN7, and the user name and
                            // password are never checked, so every login gets a LOGINACK. SQL
                            // Server, by contrast, rejects a login whose credentials fail.
                            database = Text(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                            Send(stream, LoginReply());
                        }
                        else if (type == 0x03)
                        {
                            Send(stream, Rpc(database, message));
                        }
                        else
                        {
                            // A batch is not served; an attention gets its acknowledgement.
                            BinaryWriter done = new BinaryWriter(new MemoryStream());
                            Done(done, 0xFD, type == 0x06 ? 0x20 : 0, 0, 0);
                            Send(stream, ((MemoryStream)done.BaseStream).ToArray());
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(NetworkStream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as tabular-result packets of at most PacketSize bytes.
        /// </summary>
        private static void Send(NetworkStream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        private static byte[] LoginReply()
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // ENVCHANGE: the collation, which the client needs to send NVarChar parameters.
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            // LOGINACK: SQL interface, TDS 7.4.
            string program = "TordaDor stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, program);
            w.Write(new byte[] { 16, 0, 0, 1 });
            Done(w, 0xFD, 0, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads the procedure name and its parameters, runs it and encodes its rows or its error.
        /// </summary>
        private byte[] Rpc(string database, byte[] m)
        {
            int pos = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, pos);
            string procedure = Text(m, pos + 2, nameLength * 2);
            pos += 2 + nameLength * 2 + 2;

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            string failure = null;
            while (pos < m.Length && failure == null)
            {
                string name = Text(m, pos + 1, m[pos] * 2).TrimStart('@');
                pos += 1 + m[pos] * 2 + 1;
                byte type = m[pos++];
                // Only two parameter types are read. Any other type stops the parse, and the call
                // is answered with an error instead of being run, whereas SQL Server accepts
                // parameters of all its types.
                if (type == 0xE7)
                {
                    int maxLength = BitConverter.ToUInt16(m, pos);
                    pos += 2 + 5;
                    parameters[name] = maxLength == 0xFFFF ? ReadPlp(m, ref pos) : ReadUsVarBytes(m, ref pos);
                }
                else if (type == 0x26)
                {
                    int length = m[pos + 1];
                    parameters[name] = length == 0 ? null : length == 4 ? BitConverter.ToInt32(m, pos + 2).ToString() : BitConverter.ToInt64(m, pos + 2).ToString();
                    pos += 2 + length;
                }
                else
                {
                    failure = "Parameter type 0x" + type.ToString("X2") + " of @" + name + " is not served.";
                }
            }

            string call = "SQL " + database + "." + procedure + "(" + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + ")";
            (string[] Columns, List<Dictionary<string, string>> Rows)? result = failure == null ? Execute(database, procedure, parameters) : null;
            if (result == null)
            {
                failure = failure ?? "Could not find stored procedure '" + procedure + "'.";
                Program.Log(call + " -> error: " + failure);
                return Error(failure);
            }
            Program.Log(call + " -> " + string.Join("; ", result.Value.Rows.Select(r => string.Join(", ", r.Select(c => c.Key + "=" + c.Value)))));
            return Result(result.Value.Columns, result.Value.Rows);
        }

        /// <summary>
        /// Runs a stored procedure of the database; null where the database has no such procedure.
        /// </summary>
        private (string[] Columns, List<Dictionary<string, string>> Rows)? Execute(string database, string procedure, Dictionary<string, string> p)
        {
            // Each served procedure is a fixed lookup or insert on the seed rows, not the
            // procedure's own body. The lookups use at most one parameter and ignore the rest,
            // while the inserts store every parameter as a column of the new row.
            switch (database + "." + procedure)
            {
                case "CPORT.Melmevik_SP_Get_Dealer_LeadCatchers":
                    return Select("LeadCatchers", "DealerID", p.GetValueOrDefault("DealerID"), "EmailAddress");
                case "CPORT.Melmevik_SP_Get_NetSuite_Dealer_InterestType":
                    return Select("InterestTypes", "InterestDescription", p.GetValueOrDefault("InterestDescription"), "InterestValue");
                case "CMS.Melmevik_SP_Get_Oracle_Column_Fields":
                    return Select("OracleColumnFields", null, null, "ClickPoint_Field_Name", "Oracle_Field_Name");
                case "CMS.Melmevik_SP_Insert_Commercial_Lead":
                case "CMS.Melmevik_SP_Insert_Industrial_Lead":
                    string table = procedure.Contains("Commercial") ? "CommercialLeads" : "IndustrialLeads";
                    int leadId = seed.Insert(table, "LeadID", new Dictionary<string, string>(p));
                    return (new[] { "LeadID" }, new List<Dictionary<string, string>> { new Dictionary<string, string> { { "LeadID", leadId.ToString() } } });
                default:
                    return null;
            }
        }

        private (string[] Columns, List<Dictionary<string, string>> Rows) Select(string table, string whereColumn, string whereValue, params string[] columns)
        {
            return (columns, seed.Rows(table)
                .Where(r => whereColumn == null || r.GetValueOrDefault(whereColumn) == whereValue)
                .Select(r => columns.ToDictionary(c => c, c => r.GetValueOrDefault(c)))
                .ToList());
        }

        /// <summary>
        /// COLMETADATA, a ROW for each row, then the end of the procedure. Every column is
        /// nvarchar but for IntColumns.
        /// </summary>
        private static byte[] Result(string[] columns, List<Dictionary<string, string>> rows)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                w.Write(0);
                if (IntColumns.Contains(column))
                {
                    w.Write((ushort)0x0000);
                    w.Write((byte)0x38);
                }
                else
                {
                    w.Write((ushort)0x0001);
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                WriteBVarChar(w, column);
            }
            foreach (Dictionary<string, string> row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string column in columns)
                {
                    if (IntColumns.Contains(column))
                    {
                        w.Write(int.Parse(row[column]));
                    }
                    else if (row[column] == null)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(row[column]);
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0xFF, 0x0011, 0x00C1, rows.Count);
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0x00E0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static byte[] Error(string message)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            string server = "stand-in";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(2812);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, "");
            w.Write(1);
            Done(w, 0xFE, 0x0002, 0x00E0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void Done(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string ReadUsVarBytes(byte[] m, ref int pos)
        {
            int length = BitConverter.ToUInt16(m, pos);
            pos += 2;
            if (length == 0xFFFF)
            {
                return null;
            }
            pos += length;
            return Text(m, pos - length, length);
        }

        /// <summary>
        /// A partially length-prefixed value: an 8-byte total, then chunks up to a zero length.
        /// </summary>
        private static string ReadPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            StringBuilder text = new StringBuilder();
            int chunk;
            while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
            {
                text.Append(Text(m, pos + 4, chunk));
                pos += 4 + chunk;
            }
            pos += 4;
            return text.ToString();
        }

        private static string Text(byte[] m, int offset, int byteCount)
        {
            return Encoding.Unicode.GetString(m, offset, byteCount);
        }
    }
}
