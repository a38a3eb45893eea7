// Stand-in for the SQL Server that holds the ECONNET stored procedures.
// A small TDS 7.4 server for System.Data.SqlClient: PRELOGIN (no encryption), LOGIN7, and RPC requests.
// Each stored-procedure call runs as the PostgreSQL function of the same name, its input parameters
// passed by name (without '@', lower case); the function's rows come back as a result set, and
// output parameters are filled from the first row's columns of the same name. PostgreSQL errors
// come back as SQL Server errors: unique violation 2627, not-null violation 515, others 50000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace Stubs
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        // Korean_Wansung_CI_AS : LCID 0x0412 (code page 949)
        private static readonly byte[] Collation = { 0x12, 0x04, 0x10, 0x00, 0x00 };
        private static readonly Encoding Ansi = Encoding.GetEncoding(949);

        private readonly int port;
        private readonly NpgsqlDataSource pg;

        public TdsServer(int port, string pgConnectionString)
        {
            this.port = port;
            pg = NpgsqlDataSource.Create(pgConnectionString);
        }

        public void Run()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("TDS stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                            return;
                        // A SQL batch (type 0x01), a transaction manager request or any other
                        // message type gets only an empty DONE here, whereas SQL Server would act
                        // on it and return its results.
                        if (type == 0x12)
                            Send(stream, PreLoginResponse());
                        else if (type == 0x10)
                            Send(stream, LoginResponse());
                        else if (type == 0x03)
                            Send(stream, Rpc(message));
                        else if (type == 0x06)
                            Send(stream, Done(0xFD, 0x0020, 0, 0));
                        else
                            Send(stream, Done(0xFD, 0, 0, 0));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        #region packets
        private static byte[] ReadMessage(NetworkStream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(stream, length - 8));
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(NetworkStream stream, byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + n == payload.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
        }
        #endregion

        #region login
        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] o in options)
                ms.Write(o);
            return ms.ToArray();
        }

        /// <summary>
        /// Any LOGIN7 is accepted without reading user name, password or database, and master is
        /// always reported, unlike SQL Server, which checks the login and switches to the requested
        /// database.
        /// </summary>
        private static byte[] LoginResponse()
        {
            TokenWriter w = new TokenWriter();
            w.EnvChange(1, BVarChar("ECONNET"), BVarChar("master"));
            w.EnvChange(7, Concat(new byte[] { 5 }, Collation), new byte[] { 0 });
            w.EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            byte[] prog = BVarChar("ECONNET stand-in");
            w.Token(0xAD, Concat(new byte[] { 1, 0x74, 0, 0, 4 }, prog, new byte[] { 15, 0, 0, 0 }));
            w.Raw(Done(0xFD, 0, 0, 0));
            return w.ToArray();
        }
        #endregion

        #region rpc
        private class Param
        {
            public string Name;
            public bool Output;
            public object Value;
        }

        private byte[] Rpc(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            r.Skip((int)r.UInt32(0));
            int nameLength = r.UInt16();
            string procName = nameLength == 0xFFFF ? "sp_" + r.UInt16() : r.UnicodeChars(nameLength);
            r.UInt16();
            List<Param> prms = new List<Param>();
            while (!r.End)
            {
                Param p = new Param();
                p.Name = r.UnicodeChars(r.Byte());
                p.Output = (r.Byte() & 0x01) != 0;
                p.Value = r.TypedValue();
                prms.Add(p);
            }

            TokenWriter w = new TokenWriter();
            try
            {
                Call(procName, prms, w);
                // The return status is always 0, unlike SQL Server, which sends the procedure's
                // RETURN value, so a ReturnValue parameter reads 0.
                w.Raw(Concat(new byte[] { 0x79 }, BitConverter.GetBytes(0)));
                int ordinal = 0;
                foreach (Param p in prms)
                {
                    if (p.Output)
                        w.ReturnValue(ordinal, p.Name, p.Value);
                    ordinal++;
                }
                w.Raw(Done(0xFE, 0, 0, 0));
            }
            catch (PostgresException ex)
            {
                int number = ex.SqlState == "23505" ? 2627 : ex.SqlState == "23502" ? 515 : 50000;
                w.Error(number, number == 2627 ? 14 : 16, ex.MessageText, procName);
                w.Raw(Done(0xFE, 0x0002, 0, 0));
            }
            return w.ToArray();
        }

        private void Call(string procName, List<Param> prms, TokenWriter w)
        {
            // A two-part name such as dbo.name fails this check and comes back as error 50000,
            // where SQL Server would run the procedure in that schema.
            if (!Regex.IsMatch(procName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new PostgresException("stored procedure '" + procName + "' not found", "ERROR", "ERROR", "42883");

            using (NpgsqlConnection conn = pg.OpenConnection())
            using (NpgsqlCommand cmd = conn.CreateCommand())
            {
                List<string> args = new List<string>();
                // Output and InputOutput parameters are left out, so a value an InputOutput
                // parameter carries in never reaches the function; SQL Server passes it to the
                // procedure.
                foreach (Param p in prms.Where(x => !x.Output))
                {
                    args.Add(PgName(p.Name) + " => $" + (args.Count + 1));
                    cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = PgText(p.Value) });
                }
                cmd.CommandText = "SELECT * FROM " + procName.ToLowerInvariant() + "(" + string.Join(", ", args) + ")";

                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void")
                        return;

                    Type[] types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetFieldType(i)).ToArray();
                    w.ColMetadata(Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray(), types);
                    long rows = 0;
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        if (rows == 0)
                        {
                            foreach (Param p in prms.Where(x => x.Output))
                            {
                                int i = Enumerable.Range(0, reader.FieldCount).FirstOrDefault(c => string.Equals(reader.GetName(c), PgName(p.Name), StringComparison.OrdinalIgnoreCase), -1);
                                if (i >= 0)
                                    p.Value = values[i];
                            }
                        }
                        w.Row(values, types);
                        rows++;
                    }
                    w.Raw(Done(0xFF, 0x0011, 0xC1, rows));
                }
            }
        }

        private static string PgName(string name)
        {
            return name.Trim().TrimStart('@').ToLowerInvariant();
        }

        private static object PgText(object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (value is byte[])
                return "\\x" + Convert.ToHexString((byte[])value);
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff");
            if (value is bool)
                return (bool)value ? "true" : "false";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        #endregion

        #region tokens
        private static byte[] Done(byte token, int status, int curcmd, long count)
        {
            byte[] b = new byte[13];
            b[0] = token;
            BitConverter.GetBytes((ushort)status).CopyTo(b, 1);
            BitConverter.GetBytes((ushort)curcmd).CopyTo(b, 3);
            BitConverter.GetBytes(count).CopyTo(b, 5);
            return b;
        }

        private static byte[] BVarChar(string s)
        {
            return Concat(new byte[] { (byte)s.Length }, Encoding.Unicode.GetBytes(s));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        private class TokenWriter
        {
            private readonly MemoryStream ms = new MemoryStream();

            public byte[] ToArray() { return ms.ToArray(); }

            public void Raw(byte[] b) { ms.Write(b); }

            public void Token(byte token, byte[] body)
            {
                ms.WriteByte(token);
                ms.Write(BitConverter.GetBytes((ushort)body.Length));
                ms.Write(body);
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                Token(0xE3, Concat(new byte[] { type }, newValue, oldValue));
            }

            public void Error(int number, int severity, string text, string procName)
            {
                Token(0xAA, Concat(BitConverter.GetBytes(number), new byte[] { 1, (byte)severity },
                    BitConverter.GetBytes((ushort)text.Length), Encoding.Unicode.GetBytes(text),
                    BVarChar("ECONNET"), BVarChar(procName), BitConverter.GetBytes(1)));
            }

            public void ColMetadata(string[] names, Type[] types)
            {
                ms.WriteByte(0x81);
                ms.Write(BitConverter.GetBytes((ushort)names.Length));
                for (int i = 0; i < names.Length; i++)
                {
                    ms.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
                    ms.Write(TypeInfo(types[i]));
                    // Column names are sent upper-cased, unlike SQL Server, which keeps their
                    // declared case, so DataColumn names come out upper case.
                    ms.Write(BVarChar(names[i].ToUpperInvariant()));
                }
            }

            public void Row(object[] values, Type[] types)
            {
                ms.WriteByte(0xD1);
                for (int i = 0; i < values.Length; i++)
                    ms.Write(Value(values[i], types[i]));
            }

            public void ReturnValue(int ordinal, string name, object value)
            {
                // An output parameter left null is typed nvarchar(max), whereas SQL Server returns
                // it in its declared type.
                Type type = value == null || value is DBNull ? typeof(string) : value.GetType();
                ms.WriteByte(0xAC);
                ms.Write(BitConverter.GetBytes((ushort)ordinal));
                ms.Write(BVarChar(name.Trim()));
                ms.Write(new byte[] { 0x01, 0, 0, 0, 0, 0x01, 0x00 });
                ms.Write(TypeInfo(type));
                ms.Write(Value(value, type));
            }

            // 숫자/날짜/논리/이진은 그 형식으로, 나머지는 nvarchar(max) 로 보낸다.
            private static byte[] TypeInfo(Type t)
            {
                if (t == typeof(short) || t == typeof(int))
                    return new byte[] { 0x26, 4 };
                if (t == typeof(long))
                    return new byte[] { 0x26, 8 };
                // decimal, double and float all go out as an 8-byte float, so a decimal result
                // arrives as double with float precision where SQL Server sends decimal; smallint
                // likewise arrives as int.
                if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
                    return new byte[] { 0x6D, 8 };
                if (t == typeof(bool))
                    return new byte[] { 0x68, 1 };
                if (t == typeof(DateTime))
                    return new byte[] { 0x6F, 8 };
                if (t == typeof(byte[]))
                    return new byte[] { 0xA5, 0xFF, 0xFF };
                return Concat(new byte[] { 0xE7, 0xFF, 0xFF }, Collation);
            }

            private static byte[] Value(object v, Type t)
            {
                bool isNull = v == null || v is DBNull;
                if (t == typeof(short) || t == typeof(int))
                    return isNull ? new byte[] { 0 } : Concat(new byte[] { 4 }, BitConverter.GetBytes(Convert.ToInt32(v)));
                if (t == typeof(long))
                    return isNull ? new byte[] { 0 } : Concat(new byte[] { 8 }, BitConverter.GetBytes((long)v));
                if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
                    return isNull ? new byte[] { 0 } : Concat(new byte[] { 8 }, BitConverter.GetBytes(Convert.ToDouble(v)));
                if (t == typeof(bool))
                    return isNull ? new byte[] { 0 } : new byte[] { 1, (byte)((bool)v ? 1 : 0) };
                if (t == typeof(DateTime))
                {
                    if (isNull)
                        return new byte[] { 0 };
                    DateTime d = (DateTime)v;
                    int days = (d.Date - Epoch1900).Days;
                    uint ticks = (uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3);
                    return Concat(new byte[] { 8 }, BitConverter.GetBytes(days), BitConverter.GetBytes(ticks));
                }
                if (isNull)
                    return BitConverter.GetBytes(ulong.MaxValue);
                byte[] data = t == typeof(byte[]) ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                if (data.Length == 0)
                    return Concat(BitConverter.GetBytes(0L), BitConverter.GetBytes(0));
                return Concat(BitConverter.GetBytes((long)data.Length), BitConverter.GetBytes(data.Length), data, BitConverter.GetBytes(0));
            }
        }

        private class TdsReader
        {
            private readonly byte[] b;
            private int pos;

            public TdsReader(byte[] buffer) { b = buffer; }

            public bool End { get { return pos >= b.Length; } }

            public void Skip(int n) { pos += n; }
            public byte Byte() { return b[pos++]; }
            public int UInt16() { int v = BitConverter.ToUInt16(b, pos); pos += 2; return v; }
            public uint UInt32(int skip = 4) { uint v = BitConverter.ToUInt32(b, pos); pos += skip; return v; }
            public byte[] Bytes(int n) { byte[] v = new byte[n]; Buffer.BlockCopy(b, pos, v, 0, n); pos += n; return v; }
            public string UnicodeChars(int n) { return Encoding.Unicode.GetString(Bytes(n * 2)); }

            // TYPE_INFO 와 값을 읽어 .NET 값으로 바꾼다.
            public object TypedValue()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x1F: return DBNull.Value;
                    case 0x30: return (int)Byte();
                    case 0x32: return Byte() != 0;
                    case 0x34: return (int)BitConverter.ToInt16(Bytes(2));
                    case 0x38: return BitConverter.ToInt32(Bytes(4));
                    case 0x7F: return BitConverter.ToInt64(Bytes(8));
                    case 0x3B: return (double)BitConverter.ToSingle(Bytes(4));
                    case 0x3E: return BitConverter.ToDouble(Bytes(8));
                    case 0x3D: return DateTimeValue(Bytes(8));
                    case 0x28: { byte[] v = VarLen(); return v == null ? DBNull.Value : DateValue(v); }
                }

                if (type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6F || type == 0x24 || type == 0x6E)
                {
                    Byte();
                    byte[] v = VarLen();
                    if (v == null)
                        return DBNull.Value;
                    if (type == 0x26)
                        return v.Length == 8 ? BitConverter.ToInt64(v) : v.Length == 4 ? BitConverter.ToInt32(v) : v.Length == 2 ? BitConverter.ToInt16(v) : (object)(int)v[0];
                    if (type == 0x68)
                        return v[0] != 0;
                    if (type == 0x6D)
                        return v.Length == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v);
                    if (type == 0x6F)
                        return v.Length == 8 ? DateTimeValue(v) : Epoch1900.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2));
                    if (type == 0x24)
                        return new Guid(v);
                    return (v.Length == 8 ? ((long)BitConverter.ToInt32(v) << 32) | BitConverter.ToUInt32(v, 4) : BitConverter.ToInt32(v)) / 10000m;
                }

                if (type == 0x6A || type == 0x6C)
                {
                    Byte();
                    Byte();
                    int scale = Byte();
                    byte[] v = VarLen();
                    if (v == null)
                        return DBNull.Value;
                    decimal d = (decimal)new BigInteger(v.Skip(1).ToArray(), true) / (decimal)BigInteger.Pow(10, scale);
                    return v[0] == 1 ? d : -d;
                }

                if (type == 0x29 || type == 0x2A || type == 0x2B)
                {
                    int scale = Byte();
                    byte[] v = VarLen();
                    if (v == null)
                        return DBNull.Value;
                    int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    byte[] t = new byte[8];
                    Buffer.BlockCopy(v, 0, t, 0, timeLength);
                    TimeSpan time = TimeSpan.FromTicks(BitConverter.ToInt64(t) * (long)Math.Pow(10, 7 - scale));
                    if (type == 0x29)
                        return time;
                    return DateValue(v.Skip(timeLength).Take(3).ToArray()) + time;
                }

                if (type == 0xA5 || type == 0xA7 || type == 0xAD || type == 0xAF || type == 0xE7 || type == 0xEF)
                {
                    int maxLength = UInt16();
                    if (type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF)
                        Bytes(5);
                    byte[] v = maxLength == 0xFFFF ? Plp() : ShortLen();
                    if (v == null)
                        return DBNull.Value;
                    if (type == 0xA5 || type == 0xAD)
                        return v;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Ansi.GetString(v);
                }

                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }

            private byte[] VarLen()
            {
                int n = Byte();
                return n == 0 ? null : Bytes(n);
            }

            private byte[] ShortLen()
            {
                int n = UInt16();
                return n == 0xFFFF ? null : Bytes(n);
            }

            private byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(Bytes(8));
                if (total == ulong.MaxValue)
                    return null;
                MemoryStream ms = new MemoryStream();
                uint chunk;
                while ((chunk = UInt32()) != 0)
                    ms.Write(Bytes((int)chunk));
                return ms.ToArray();
            }

            private static DateTime DateTimeValue(byte[] v)
            {
                return Epoch1900.AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) / 0.3);
            }

            private static DateTime DateValue(byte[] v)
            {
                return DateTime.MinValue.AddDays(v[0] | (v[1] << 8) | (v[2] << 16));
            }
        }
        #endregion
    }
}
