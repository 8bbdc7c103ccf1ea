// Stand-in for SQL Server, which these machines lack. It listens on 127.0.0.1 (port from the first
// argument, 14330 when none is given) and speaks only the part of TDS 7.4 that dbLayer's
// System.Data.SqlClient calls use: PRELOGIN (no encryption), LOGIN7 and RPC requests. All data
// work is handed on to MariaDB: each RPC parameter becomes the MariaDB user variable of the same
// name, then the procedure is CALLed, or sp_executesql's statement runs as given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

namespace SqlServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 14330);
            listener.Start();
            while (true)
            {
                TdsSession session = new TdsSession(listener.AcceptTcpClient());
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    public class TdsSession
    {
        private const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        private readonly TcpClient client;
        private readonly Stream net;
        private MySqlConnection db;
        private int packetSize = 4096;
        private MemoryStream reply = new MemoryStream();
        private BinaryWriter w;

        public TdsSession(TcpClient client)
        {
            this.client = client;
            this.net = client.GetStream();
            this.w = new BinaryWriter(this.reply, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while (this.ReadMessage(out type, out message))
                {
                    if (type == 0x12)
                    {
                        this.PreLogin();
                    }
                    else if (type == 0x10)
                    {
                        this.Login(message);
                    }
                    else if (type == 0x03 && this.db != null)
                    {
                        // SQL Server binds each RPC parameter to the procedure's declared
                        // parameter and returns output values. This stub instead sets one MariaDB
                        // user variable per parameter and CALLs the procedure with no arguments,
                        // so no output parameter ever comes back.
                        this.Rpc(message);
                    }
                    else
                    {
                        // Any other message type, such as a SQL batch or an attention request,
                        // ends the session here, whereas SQL Server serves both.
                        break;
                    }
                    this.Send();
                }
            }
            catch (Exception)
            {
                // A broken link or a request this stand-in does not speak ends only this session.
            }
            finally
            {
                if (this.db != null)
                {
                    this.db.Dispose();
                }
                this.client.Close();
            }
        }

        // A message may span packets; the last has bit 0 of its status set.
        private bool ReadMessage(out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!this.ReadFully(header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!this.ReadFully(data, data.Length))
                {
                    message = null;
                    return false;
                }
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = this.net.Read(buffer, done, count - done);
                if (n == 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        // Sends the reply built so far as tabular result packets no larger than the packet size.
        private void Send()
        {
            byte[] data = this.reply.ToArray();
            int chunk = this.packetSize - 8;
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                int length = n + 8;
                bool last = offset + n >= data.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, id++, 0 };
                this.net.Write(header, 0, 8);
                this.net.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
            this.net.Flush();
            this.reply.SetLength(0);
        }

        private void PreLogin()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): 2, not supported.
            this.w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            this.w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        private void Login(byte[] m)
        {
            this.packetSize = BitConverter.ToInt32(m, 8);
            string user = LoginField(m, 40);
            string database = LoginField(m, 68);
            byte[] password = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4) | (b >> 4));
            }
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder();
            csb.Server = "/run/mysqld/mysqld.sock";
            csb.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
            csb.UserID = user;
            csb.Password = Encoding.Unicode.GetString(password);
            csb.Database = database;
            csb.AllowUserVariables = true;
            try
            {
                this.db = new MySqlConnection(csb.ConnectionString);
                this.db.Open();
            }
            catch (MySqlException)
            {
                this.db = null;
                this.Error(18456, 14, "Login failed for user '" + user + "'.", "");
                this.Done(DONE, DONE_ERROR, 0, 0);
                return;
            }
            this.Token(0xE3, delegate
            {
                this.w.Write((byte)1);
                this.BVarChar(database);
                this.BVarChar("");
            });
            this.Token(0xE3, delegate
            {
                this.w.Write((byte)7);
                this.w.Write((byte)Collation.Length);
                this.w.Write(Collation);
                this.w.Write((byte)0);
            });
            this.Token(0xE3, delegate
            {
                this.w.Write((byte)4);
                this.BVarChar(this.packetSize.ToString());
                this.BVarChar("4096");
            });
            this.Token(0xAD, delegate
            {
                this.w.Write((byte)1);
                this.w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                this.BVarChar("Microsoft SQL Server");
                this.w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            this.Done(DONE, 0, 0, 0);
        }

        private static string LoginField(byte[] m, int at)
        {
            return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        }

        private void Rpc(byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, p);
            string name;
            p += 2;
            if (nameLength == 0xFFFF)
            {
                name = BitConverter.ToUInt16(m, p) == 10 ? "sp_executesql" : "";
                p += 2;
            }
            else
            {
                name = Encoding.Unicode.GetString(m, p, nameLength * 2);
                p += nameLength * 2;
            }
            p += 2;

            List<string> names = new List<string>();
            List<object> values = new List<object>();
            while (p < m.Length)
            {
                int length = m[p++];
                names.Add(Encoding.Unicode.GetString(m, p, length * 2));
                p += length * 2 + 1;
                values.Add(ReadValue(m, ref p));
            }

            using MySqlCommand cmd = this.db.CreateCommand();
            StringBuilder sql = new StringBuilder();
            bool executeSql = name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            // sp_executesql's first two parameters are the statement and its declarations.
            for (int i = executeSql ? 2 : 0; i < names.Count; i++)
            {
                sql.Append("SET @`" + names[i].TrimStart('@').Replace("`", "``") + "` = ?;");
                cmd.Parameters.Add(new MySqlParameter { Value = values[i] ?? DBNull.Value });
            }
            // The declarations in sp_executesql's second parameter are skipped, and the statement
            // runs as MariaDB SQL rather than as T-SQL the way SQL Server would run it.
            sql.Append(executeSql ? (string)values[0] : "CALL `" + name.Replace("`", "``") + "`()");
            cmd.CommandText = sql.ToString();

            ushort status = 0;
            try
            {
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            this.ResultSet(reader);
                        }
                    } while (reader.NextResult());
                    reader.Close();
                    if (reader.RecordsAffected >= 0)
                    {
                        this.Done(DONEINPROC, DONE_MORE | DONE_COUNT, 0, reader.RecordsAffected);
                    }
                }
            }
            catch (MySqlException e)
            {
                // Every MariaDB failure is reported as error 50000 at severity 16, unlike SQL
                // Server, which reports each error under its own number.
                this.Error(50000, 16, e.Message, name);
                status = DONE_ERROR;
            }
            this.Done(DONEPROC, status, 0xE0, 0);
        }

        // Parameter values of the types SqlClient sends for dbLayer's calls.
        private static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0xE7 || type == 0xA7 || type == 0xAF)
            {
                p += 7;
                Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                int length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF)
                {
                    return null;
                }
                p += length;
                return encoding.GetString(m, p - length, length);
            }

            byte scale = 0;
            p++;
            if (type == 0x6A || type == 0x6C)
            {
                scale = m[p + 1];
                p += 2;
            }
            int size = m[p++];
            int at = p;
            p += size;
            if (size == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26:
                    return BitConverter.ToInt32(m, at);
                case 0x68:
                    return m[at] != 0;
                case 0x6F:
                    return Epoch.AddDays(BitConverter.ToInt32(m, at)).AddTicks(BitConverter.ToUInt32(m, at + 4) * TimeSpan.TicksPerSecond / 300);
                case 0x6A:
                case 0x6C:
                    byte[] magnitude = new byte[16];
                    Array.Copy(m, at + 1, magnitude, 0, size - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), m[at] == 0, scale);
            }
            // Parameter types not handled above throw, and that ends the whole session, whereas
            // SQL Server accepts every TDS data type.
            throw new IOException("Unsupported parameter type 0x" + type.ToString("X2"));
        }

        private void ResultSet(MySqlDataReader reader)
        {
            int count = reader.FieldCount;
            byte[] types = new byte[count];
            byte[] scales = new byte[count];
            IList<System.Data.Common.DbColumn> schema = reader.GetColumnSchema();
            this.w.Write((byte)0x81);
            this.w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                this.w.Write(0u);
                this.w.Write((ushort)0x0001);
                TypeCode code = Type.GetTypeCode(reader.GetFieldType(i));
                if (code == TypeCode.Boolean)
                {
                    types[i] = 0x68;
                    this.w.Write(new byte[] { 0x68, 1 });
                }
                else if (code >= TypeCode.SByte && code <= TypeCode.UInt64)
                {
                    // int, or bigint for the wider types; the width goes where a decimal's scale does.
                    types[i] = 0x26;
                    scales[i] = (byte)(code >= TypeCode.UInt32 ? 8 : 4);
                    this.w.Write(new byte[] { 0x26, scales[i] });
                }
                else if (code == TypeCode.Decimal)
                {
                    types[i] = 0x6A;
                    scales[i] = (byte)Math.Min(schema[i].NumericScale ?? 0, 28);
                    this.w.Write(new byte[] { 0x6A, 17, 38, scales[i] });
                }
                else if (code == TypeCode.DateTime)
                {
                    types[i] = 0x6F;
                    this.w.Write(new byte[] { 0x6F, 8 });
                }
                else
                {
                    // Columns of any other type go out as Unicode text, where SQL Server would
                    // send each column in its own type.
                    types[i] = 0xE7;
                    this.w.Write((byte)0xE7);
                    this.w.Write((ushort)8000);
                    this.w.Write(Collation);
                }
                this.BVarChar(reader.GetName(i));
            }

            long rows = 0;
            while (reader.Read())
            {
                rows++;
                this.w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    this.WriteValue(types[i], scales[i], reader.GetValue(i));
                }
            }
            this.Done(DONEINPROC, DONE_MORE | DONE_COUNT, 0xC1, rows);
        }

        private void WriteValue(byte type, byte scale, object value)
        {
            if (value is DBNull)
            {
                if (type == 0xE7)
                {
                    this.w.Write((ushort)0xFFFF);
                }
                else
                {
                    this.w.Write((byte)0);
                }
                return;
            }
            switch (type)
            {
                case 0x68:
                    this.w.Write((byte)1);
                    this.w.Write((bool)value);
                    break;
                case 0x26:
                    this.w.Write(scale);
                    if (scale == 8)
                    {
                        this.w.Write(Convert.ToInt64(value));
                    }
                    else
                    {
                        this.w.Write(Convert.ToInt32(value));
                    }
                    break;
                case 0x6A:
                    decimal d = (decimal)value;
                    decimal magnitude = Math.Abs(Math.Round(d, scale));
                    for (int i = 0; i < scale; i++)
                    {
                        magnitude *= 10;
                    }
                    int[] bits = decimal.GetBits(decimal.Truncate(magnitude));
                    this.w.Write((byte)17);
                    this.w.Write((byte)(d < 0 ? 0 : 1));
                    this.w.Write(bits[0]);
                    this.w.Write(bits[1]);
                    this.w.Write(bits[2]);
                    this.w.Write(0);
                    break;
                case 0x6F:
                    DateTime t = (DateTime)value;
                    this.w.Write((byte)8);
                    this.w.Write((t.Date - Epoch).Days);
                    this.w.Write((uint)(t.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                    this.w.Write((ushort)text.Length);
                    this.w.Write(text);
                    break;
            }
        }

        private void Error(int number, byte severity, string message, string procedure)
        {
            this.Token(0xAA, delegate
            {
                this.w.Write(number);
                this.w.Write((byte)1);
                this.w.Write(severity);
                this.w.Write((ushort)message.Length);
                this.w.Write(Encoding.Unicode.GetBytes(message));
                this.BVarChar("");
                this.BVarChar(procedure);
                this.w.Write(1);
            });
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            this.w.Write(token);
            this.w.Write(status);
            this.w.Write(command);
            this.w.Write(count);
        }

        // A token whose body is led by its length in two bytes.
        private void Token(byte token, Action body)
        {
            this.w.Write(token);
            long at = this.reply.Position;
            this.w.Write((ushort)0);
            body();
            long end = this.reply.Position;
            this.reply.Position = at;
            this.w.Write((ushort)(end - at - 2));
            this.reply.Position = end;
        }

        private void BVarChar(string text)
        {
            this.w.Write((byte)text.Length);
            this.w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
