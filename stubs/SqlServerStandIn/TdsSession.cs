// Part of the SQL Server stand-in: one client connection spoken to in TDS 7.4 (PRELOGIN without
// encryption, LOGIN7, SQL batches, RPC calls of sp_executesql, transaction manager requests and
// attention), with the SQL run by TSqlBatch on this connection's own SQLite connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        private const int PacketSize = 4096;
        // The default collation sent at login: LCID 0x0804 (Chinese, PRC), case-, width- and
        // kana-insensitive, sort ID 0, so the client encodes VarChar values in code page 936.
        private static readonly byte[] DefaultCollation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };

        /// <summary>
        /// Only these eight column types are ever sent, so a declared type outside them is mapped
        /// by name or, failing that, by the values (real becomes float, decimal becomes float or
        /// int), while SQL Server sends each column's own type.
        /// </summary>
        private enum ColumnType { SmallInt, Int, BigInt, Bit, DateTime, Float, NVarChar, Image }

        private readonly TcpClient m_Client;
        private readonly string m_DbPath;
        private NetworkStream m_Stream;
        private TSqlBatch m_Batch;
        private byte m_PacketId;
        private long m_TransactionId;

        public TdsSession(TcpClient client, string dbPath)
        {
            m_Client = client;
            m_DbPath = dbPath;
        }

        public void Run()
        {
            try
            {
                using (m_Client)
                {
                    m_Stream = m_Client.GetStream();
                    byte type, status;
                    byte[] msg;
                    while ((msg = ReadMessage(out type, out status)) != null)
                    {
                        // RESETCONNECTION: a pooled connection is reused; an open transaction ends.
                        if ((status & 0x08) != 0 && m_Batch != null) m_Batch.Rollback();
                        TdsWriter w = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10: Login(w); break;
                            case 0x01: SqlBatch(w, msg); break;
                            case 0x03: Rpc(w, msg); break;
                            case 0x0E: TransactionRequest(w, msg); break;
                            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                            default: throw new IOException("unsupported TDS message " + type);
                        }
                        Send(w.ToArray());
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                // Closing the SQLite connection rolls back a transaction still open.
                if (m_Batch != null) m_Batch.Dispose();
            }
        }

        // ---- packets ----

        private byte[] ReadExact(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = m_Stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream ms = new MemoryStream();
            type = 0;
            status = 0;
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExact(8);
                if (header == null) return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = ReadExact(((header[2] << 8) | header[3]) - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 0x34;
                packet[6] = ++m_PacketId;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                m_Stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        // ---- messages ----

        private static void PreLogin(TdsWriter w)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their data.
            byte[] data = { 16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0x00 };
            byte[][] options = { new byte[] { 0x00, 0, 6 }, new byte[] { 0x01, 6, 1 }, new byte[] { 0x02, 7, 1 }, new byte[] { 0x04, 8, 1 } };
            int tableLength = options.Length * 5 + 1;
            foreach (byte[] option in options)
            {
                w.Byte(option[0]);
                w.UShortBE(tableLength + option[1]);
                w.UShortBE(option[2]);
            }
            w.Byte(0xFF);
            w.Bytes(data);
        }

        /// <summary>
        /// The LOGIN7 body is never read, so any user name and password are accepted and the
        /// database the client asks for is ignored; SQL Server checks the login, failing it with
        /// error 18456, and switches to the requested database.
        /// </summary>
        private void Login(TdsWriter w)
        {
            if (m_Batch == null) m_Batch = new TSqlBatch(m_DbPath);
            EnvChange(w, 1, "MSRP", "master");
            EnvChangeBytes(w, 7, DefaultCollation, new byte[0]);
            TdsWriter ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SqlServerStandIn");
            ack.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
            w.Byte(0xAD);
            w.LengthPrefixed(ack);
            // The packet size is fixed at 4096 whatever size the client asked for in LOGIN7; SQL
            // Server grants the requested size when it lies within its allowed range.
            EnvChange(w, 4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
            w.Done(0xFD, 0, 0, 0);
        }

        private static int SkipAllHeaders(byte[] msg)
        {
            return BitConverter.ToInt32(msg, 0);
        }

        private void SqlBatch(TdsWriter w, byte[] msg)
        {
            int pos = SkipAllHeaders(msg);
            string sql = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
            bool ok = Execute(w, sql, new Dictionary<string, TSqlBatch.Variable>(), 0xFD);
            w.Done(0xFD, ok ? 0 : 0x02, 0, 0);
        }

        private void Rpc(TdsWriter w, byte[] msg)
        {
            int pos = SkipAllHeaders(msg);
            int nameLength = BitConverter.ToUInt16(msg, pos);
            pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                int procId = BitConverter.ToUInt16(msg, pos);
                pos += 2;
                proc = procId == 10 ? "sp_executesql" : "#" + procId;
            }
            else
            {
                proc = Encoding.Unicode.GetString(msg, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            List<string> names = new List<string>();
            List<TSqlBatch.Variable> values = new List<TSqlBatch.Variable>();
            List<bool> defaults = new List<bool>();
            while (pos < msg.Length && msg[pos] != 0x80 && msg[pos] != 0xFF)
            {
                int nameChars = msg[pos++];
                names.Add(Encoding.Unicode.GetString(msg, pos, nameChars * 2));
                pos += nameChars * 2;
                defaults.Add((msg[pos++] & 0x02) != 0);
                values.Add(ReadValue(msg, ref pos));
            }
            bool ok;
            // Only sp_executesql can be called, by name or by procedure ID 10; SQL Server runs any
            // stored procedure that exists and gives error 2812 only for one that does not.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                ok = Error(w, 2812, "Could not find stored procedure '" + proc + "'.");
            }
            else
            {
                Dictionary<string, TSqlBatch.Variable> vars = new Dictionary<string, TSqlBatch.Variable>(StringComparer.OrdinalIgnoreCase);
                string missing = null;
                for (int i = 2; i < values.Count; i++)
                {
                    vars[names[i]] = values[i];
                    if (defaults[i] && missing == null) missing = names[i];
                }
                if (missing != null)
                    ok = Error(w, 8178, "The parameterized query '(" + values[1].Value + ")' expects the parameter '" + missing + "', which was not supplied.");
                else
                    ok = Execute(w, (string)values[0].Value, vars, 0xFF);
            }
            // The return status is always 0 and no output parameter values are sent back, whereas
            // SQL Server returns the procedure's RETURN value and a RETURNVALUE token for each
            // output parameter.
            w.Byte(0x79);
            w.Int(0);
            w.Done(0xFE, ok ? 0 : 0x02, 0, 0);
        }

        /// <summary>
        /// Only begin (5), commit (7) and rollback (8) are handled, and the isolation level and
        /// name sent with a begin request, and the flag asking a commit or rollback to start a new
        /// transaction, are not read; SQL Server supports all of these and further request types.
        /// </summary>
        private void TransactionRequest(TdsWriter w, byte[] msg)
        {
            int request = BitConverter.ToUInt16(msg, SkipAllHeaders(msg));
            byte[] descriptor = BitConverter.GetBytes(m_TransactionId);
            try
            {
                switch (request)
                {
                    case 5:
                        m_Batch.Begin();
                        descriptor = BitConverter.GetBytes(++m_TransactionId);
                        EnvChangeBytes(w, 8, descriptor, new byte[0]);
                        break;
                    case 7:
                        m_Batch.Commit();
                        EnvChangeBytes(w, 9, new byte[0], descriptor);
                        break;
                    case 8:
                        m_Batch.Rollback();
                        EnvChangeBytes(w, 10, new byte[0], descriptor);
                        break;
                    default:
                        throw new TSqlException(50000, "Transaction request " + request + " is not supported.");
                }
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(w, e is TSqlException ? ((TSqlException)e).Number : 50000, e.Message);
                w.Done(0xFD, 0x02, 0, 0);
            }
        }

        // ---- results ----

        private bool Execute(TdsWriter w, string sql, Dictionary<string, TSqlBatch.Variable> vars, byte doneToken)
        {
            try
            {
                m_Batch.Execute(sql, vars, result =>
                {
                    if (result.IsQuery) WriteRows(w, result);
                    w.Done(doneToken, 0x01 | 0x10, result.IsQuery ? 0xC1 : 0, result.Count);
                });
                return true;
            }
            catch (Exception e)
            {
                return Error(w, e is TSqlException ? ((TSqlException)e).Number : 50000, e.Message);
            }
        }

        private static bool Error(TdsWriter w, int number, string message)
        {
            TdsWriter body = new TdsWriter();
            body.Int(number);
            body.Byte(1);
            body.Byte(16);
            body.UsVarChar(message);
            body.BVarChar("SqlServerStandIn");
            body.BVarChar("");
            body.Int(1);
            w.Byte(0xAA);
            w.LengthPrefixed(body);
            return false;
        }

        private static ColumnType Classify(string declared, List<object[]> rows, int column)
        {
            string type = (declared ?? "").ToLowerInvariant();
            if (type.Contains("bit")) return ColumnType.Bit;
            if (type.Contains("smallint")) return ColumnType.SmallInt;
            if (type.Contains("bigint")) return ColumnType.BigInt;
            if (type.Contains("int")) return ColumnType.Int;
            if (type.Contains("date")) return ColumnType.DateTime;
            if (type.Contains("char") || type.Contains("text")) return ColumnType.NVarChar;
            if (type.Contains("image") || type.Contains("binary") || type.Contains("blob")) return ColumnType.Image;
            if (type.Contains("float") || type.Contains("real") || type.Contains("double")) return ColumnType.Float;
            // A computed column is typed by its values.
            foreach (object[] row in rows)
            {
                object v = row[column];
                if (v is string) return ColumnType.NVarChar;
                if (v is byte[]) return ColumnType.Image;
                if (v is double) return ColumnType.Float;
            }
            foreach (object[] row in rows)
            {
                if (row[column] is long && ((long)row[column] > int.MaxValue || (long)row[column] < int.MinValue)) return ColumnType.BigInt;
            }
            return ColumnType.Int;
        }

        private static void WriteRows(TdsWriter w, StatementResult result)
        {
            int count = result.Names.Count;
            ColumnType[] types = new ColumnType[count];
            w.Byte(0x81);
            w.UShort(count);
            for (int c = 0; c < count; c++)
            {
                types[c] = Classify(result.DeclaredTypes[c], result.Rows, c);
                w.Int(0);
                // Every column is flagged nullable with user type 0, and all text comes back as
                // nvarchar(4000) in DefaultCollation whatever length the column declares; SQL
                // Server reports each column's real nullability, type and length.
                w.UShort(0x0001);
                switch (types[c])
                {
                    case ColumnType.SmallInt: w.Bytes(new byte[] { 0x26, 2 }); break;
                    case ColumnType.Int: w.Bytes(new byte[] { 0x26, 4 }); break;
                    case ColumnType.BigInt: w.Bytes(new byte[] { 0x26, 8 }); break;
                    case ColumnType.Bit: w.Bytes(new byte[] { 0x68, 1 }); break;
                    case ColumnType.DateTime: w.Bytes(new byte[] { 0x6F, 8 }); break;
                    case ColumnType.Float: w.Bytes(new byte[] { 0x6D, 8 }); break;
                    case ColumnType.NVarChar:
                        w.Byte(0xE7);
                        w.UShort(8000);
                        w.Bytes(DefaultCollation);
                        break;
                    case ColumnType.Image:
                        w.Byte(0x22);
                        w.Int(int.MaxValue);
                        w.Byte(1);
                        w.UsVarChar(result.Names[c]);
                        break;
                }
                w.BVarChar(result.Names[c]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Byte(0xD1);
                for (int c = 0; c < count; c++)
                {
                    WriteValue(w, types[c], row[c]);
                }
            }
        }

        private static void WriteValue(TdsWriter w, ColumnType type, object v)
        {
            if (type == ColumnType.NVarChar)
            {
                if (v == null)
                {
                    w.UShort(0xFFFF);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture));
                w.UShort(text.Length);
                w.Bytes(text);
                return;
            }
            if (type == ColumnType.Image)
            {
                byte[] data = v == null ? null : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                if (data == null)
                {
                    w.Byte(0);
                    return;
                }
                w.Byte(16);
                w.Bytes(new byte[16 + 8]);
                w.Int(data.Length);
                w.Bytes(data);
                return;
            }
            if (type == ColumnType.DateTime)
            {
                DateTime dt;
                string s = v as string;
                if (s == null || !(DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                    || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)))
                {
                    w.Byte(0);
                    return;
                }
                int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                int ticks = (int)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                w.Byte(8);
                w.Int(days);
                w.Int(ticks);
                return;
            }
            if (v == null)
            {
                w.Byte(0);
                return;
            }
            if (type == ColumnType.Float)
            {
                w.Byte(8);
                w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                return;
            }
            long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
            switch (type)
            {
                case ColumnType.Bit: w.Byte(1); w.Byte((byte)(n != 0 ? 1 : 0)); break;
                case ColumnType.SmallInt: w.Byte(2); w.UShort((ushort)(short)n); break;
                case ColumnType.Int: w.Byte(4); w.Int((int)n); break;
                default: w.Byte(8); w.Bytes(BitConverter.GetBytes(n)); break;
            }
        }

        private static void EnvChange(TdsWriter w, byte type, string newValue, string oldValue)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            w.Byte(0xE3);
            w.LengthPrefixed(body);
        }

        private static void EnvChangeBytes(TdsWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(type);
            body.Byte((byte)newValue.Length);
            body.Bytes(newValue);
            body.Byte((byte)oldValue.Length);
            body.Bytes(oldValue);
            w.Byte(0xE3);
            w.LengthPrefixed(body);
        }

        // ---- RPC parameter values ----

        private static Encoding CollationEncoding(byte[] msg, int pos)
        {
            int lcid = BitConverter.ToInt32(msg, pos) & 0xFFFFF;
            try
            {
                return Encoding.GetEncoding(CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage);
            }
            catch (Exception)
            {
                return Encoding.Latin1;
            }
        }

        private static byte[] ReadPlp(byte[] msg, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(msg, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream ms = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(msg, pos)) != 0)
            {
                ms.Write(msg, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return ms.ToArray();
        }

        private static TSqlBatch.Variable ReadValue(byte[] msg, ref int pos)
        {
            byte type = msg[pos++];
            byte[] data;
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    {
                        pos++;
                        int length = msg[pos++];
                        data = new byte[length];
                        Buffer.BlockCopy(msg, pos, data, 0, length);
                        pos += length;
                        if (length == 0) return new TSqlBatch.Variable { Type = type == 0x68 ? "bit" : type == 0x6F ? "datetime" : "int" };
                        if (type == 0x68) return new TSqlBatch.Variable { Type = "bit", Value = (long)data[0] };
                        if (type == 0x6D) return new TSqlBatch.Variable { Type = "float", Value = length == 4 ? (double)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0) };
                        if (type == 0x24) return new TSqlBatch.Variable { Type = "uniqueidentifier", Value = new Guid(data).ToString() };
                        if (type == 0x6F)
                        {
                            DateTime dt = length == 4
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2))
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) / 0.3));
                            return new TSqlBatch.Variable { Type = "datetime", Value = dt };
                        }
                        long n = length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data, 0) : length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                        return new TSqlBatch.Variable { Type = length == 2 ? "smallint" : length == 8 ? "bigint" : "int", Value = n };
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int maxLength = BitConverter.ToUInt16(msg, pos);
                        pos += 2;
                        bool text = type != 0xA5 && type != 0xAD;
                        Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : text ? CollationEncoding(msg, pos) : null;
                        if (text) pos += 5;
                        if (maxLength == 0xFFFF)
                        {
                            data = ReadPlp(msg, ref pos);
                        }
                        else
                        {
                            int length = BitConverter.ToUInt16(msg, pos);
                            pos += 2;
                            data = null;
                            if (length != 0xFFFF)
                            {
                                data = new byte[length];
                                Buffer.BlockCopy(msg, pos, data, 0, length);
                                pos += length;
                            }
                        }
                        string name = type == 0xE7 || type == 0xEF ? "nvarchar" : text ? "varchar" : "varbinary";
                        return new TSqlBatch.Variable { Type = name, Value = data == null || encoding == null ? (object)data : encoding.GetString(data) };
                    }
                case 0x22: case 0x23: case 0x63:
                    {
                        pos += 4;
                        Encoding encoding = type == 0x63 ? Encoding.Unicode : type == 0x23 ? CollationEncoding(msg, pos) : null;
                        if (type != 0x22) pos += 5;
                        int length = BitConverter.ToInt32(msg, pos);
                        pos += 4;
                        data = null;
                        if (length != -1)
                        {
                            data = new byte[length];
                            Buffer.BlockCopy(msg, pos, data, 0, length);
                            pos += length;
                        }
                        string name = type == 0x22 ? "image" : type == 0x23 ? "text" : "ntext";
                        return new TSqlBatch.Variable { Type = name, Value = data == null || encoding == null ? (object)data : encoding.GetString(data) };
                    }
                // Parameters of other types, such as decimal, date or datetime2, are refused with
                // error 50000; SQL Server accepts them.
                default:
                    throw new TSqlException(50000, "Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }
    }

    /// <summary>Little-endian TDS token writer.</summary>
    public sealed class TdsWriter
    {
        private readonly MemoryStream m_Stream = new MemoryStream();

        public byte[] ToArray() { return m_Stream.ToArray(); }
        public void Byte(byte b) { m_Stream.WriteByte(b); }
        public void Bytes(byte[] b) { m_Stream.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void UShortBE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }

        public void BVarChar(string s)
        {
            Byte((byte)s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            UShort(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void LengthPrefixed(TdsWriter body)
        {
            byte[] b = body.ToArray();
            UShort(b.Length);
            Bytes(b);
        }

        public void Done(byte token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }
    }
}
