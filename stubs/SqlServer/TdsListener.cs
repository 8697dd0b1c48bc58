// Stand-in for SQL Server, which can't be had here: it speaks as much TDS 7.4 on a loopback port
// as System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7 for any SQL login, SQL
// batches) and hands every batch to Database, which evaluates it with SQLite.
// Start: SqlServer.exe PORT SCRIPT, then connect with
// "Data Source=127.0.0.1,PORT;Initial Catalog=NAME;User ID=USER;Password=PASSWORD".
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each TCP client is accepted on its own task and answered message by message. Receive joins
    /// packets into one message, and the message type picks the reply. The reply is built in memory
    /// and then cut into packets of the size the login asked for. A batch goes to the one shared
    /// Database, whose Execute locks, and its result sets become TDS tokens.
    /// </summary>
    public class TdsListener : IDisposable
    {
        const byte Reply = 0x04, PreLogin = 0x12, Login = 0x10, SqlBatch = 0x01;
        const byte ColumnMetadata = 0x81, Row = 0xD1, Done = 0xFD, Error = 0xAA, EnvironmentChange = 0xE3, LoginAck = 0xAD;
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10;
        readonly Database database;
        readonly TcpListener listener;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port.</summary>
        public TdsListener(int port, string scriptFile)
        {
            database = new Database(scriptFile);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    var _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Dispose() { listener.Stop(); }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                int packetSize = 4096;
                try
                {
                    for (byte[] message; (message = Receive(stream, out byte type)) != null;)
                    {
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if (type == PreLogin)
                        {
                            // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT and MARS, then their data.
                            reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == Login)
                        {
                            packetSize = BitConverter.ToInt32(message, 8);
                            string catalog = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            reply.Write(LoginAck);
                            reply.Write((ushort)(10 + 2 * "SqlServer".Length));
                            reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteName(reply, "SqlServer");
                            reply.Write(new byte[] { 15, 0, 0, 0 });
                            WriteEnvironmentChange(reply, 1, catalog == "" ? "master" : catalog);
                            WriteEnvironmentChange(reply, 4, packetSize.ToString());
                            WriteDone(reply, 0, 0);
                        }
                        else if (type == SqlBatch)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Answer(reply, Encoding.Unicode.GetString(message, headers, message.Length - headers));
                        }
                        else return;
                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray(), packetSize);
                    }
                }
                catch (IOException) { }
            }
        }

        void Answer(BinaryWriter reply, string batch)
        {
            List<ResultSet> results;
            int recordsAffected;
            try
            {
                results = database.Execute(batch, out recordsAffected);
            }
            catch (DbException e)
            {
                string message = e.Message, server = "SqlServer";
                reply.Write(Error);
                reply.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
                // Every failure is reported with the same error number, state and class plus the
                // SQLite message, whereas SQL Server sends the number of the error that occurred.
                reply.Write(50000);
                reply.Write(new byte[] { 1, 16 });
                reply.Write((ushort)message.Length);
                reply.Write(Encoding.Unicode.GetBytes(message));
                WriteName(reply, server);
                WriteName(reply, "");
                reply.Write(1);
                WriteDone(reply, DoneError, 0);
                return;
            }
            foreach (var result in results)
            {
                // A column's type is the widest of its values: int, bigint, float, nvarchar.
                var kinds = Enumerable.Range(0, result.Columns.Length).Select(c => result.Rows.Select(r => KindOf(r[c])).DefaultIfEmpty(Kind.Int).Max()).ToArray();
                reply.Write(ColumnMetadata);
                reply.Write((ushort)result.Columns.Length);
                for (int c = 0; c < kinds.Length; c++)
                {
                    reply.Write(0);
                    reply.Write((ushort)1);
                    if (kinds[c] == Kind.Text) reply.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    else reply.Write(new byte[] { kinds[c] == Kind.Real ? (byte)0x6D : (byte)0x26, kinds[c] == Kind.Int ? (byte)4 : (byte)8 });
                    WriteName(reply, result.Columns[c]);
                }
                foreach (var row in result.Rows)
                {
                    reply.Write(Row);
                    for (int c = 0; c < kinds.Length; c++)
                    {
                        object value = row[c];
                        if (kinds[c] == Kind.Text)
                        {
                            string text = value is DBNull ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                            reply.Write(text == null ? ushort.MaxValue : (ushort)(2 * text.Length));
                            reply.Write(Encoding.Unicode.GetBytes(text ?? ""));
                        }
                        else if (value is DBNull) reply.Write((byte)0);
                        else if (kinds[c] == Kind.Real) { reply.Write((byte)8); reply.Write(Convert.ToDouble(value)); }
                        else if (kinds[c] == Kind.Int) { reply.Write((byte)4); reply.Write(Convert.ToInt32(value)); }
                        else { reply.Write((byte)8); reply.Write(Convert.ToInt64(value)); }
                    }
                }
                WriteDone(reply, (ushort)(DoneCount | DoneMore), result.Rows.Count);
            }
            WriteDone(reply, recordsAffected < 0 ? (ushort)0 : DoneCount, Math.Max(recordsAffected, 0));
        }

        enum Kind { Null, Int, BigInt, Real, Text }

        static Kind KindOf(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.DBNull: return Kind.Null;
                case TypeCode.Boolean: case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
                    return Kind.Int;
                case TypeCode.Int64: case TypeCode.UInt32:
                    long number = Convert.ToInt64(value);
                    return number < int.MinValue || number > int.MaxValue ? Kind.BigInt : Kind.Int;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: return Kind.Real;
                default: return Kind.Text;
            }
        }

        static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteEnvironmentChange(BinaryWriter writer, byte type, string value)
        {
            writer.Write(EnvironmentChange);
            writer.Write((ushort)(1 + 1 + 2 * value.Length + 1));
            writer.Write(type);
            WriteName(writer, value);
            WriteName(writer, "");
        }

        static void WriteDone(BinaryWriter writer, ushort status, long count)
        {
            writer.Write(Done);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(count);
        }

        /// <summary>Reads one message, which may span several packets; null when the client has gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] message, int packetSize)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(packetSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        static void Main(string[] args)
        {
            using (var server = new TdsListener(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, database from {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
