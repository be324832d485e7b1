// Stand-in for SQL Server, not SQL Server: it keeps the OBSATOR tables in SQLite (OBSATOR.db beside the exe)
// and speaks on 127.0.0.1:1433 only the TDS that System.Data.SqlClient sends for LogisticsTracking and its tests.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public static class SqlServer
    {
        private static readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection db;

        public static void Start(params string[] scripts)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OBSATOR.db");
            File.Delete(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            foreach (string batch in scripts.SelectMany(s => Regex.Split(File.ReadAllText(s), @"^\s*GO\s*$", RegexOptions.Multiline)))
            {
                Match procedure = Regex.Match(batch, @"CREATE PROCEDURE\s+(\w+).*?\bAS\b(.*)", RegexOptions.Singleline);
                if (procedure.Success)
                    procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                else
                    Run(batch, new Dictionary<string, object>(), new BinaryWriter(new MemoryStream()));
            }
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(NetworkStream stream)
        {
            var reader = new BinaryReader(stream, Encoding.Unicode);
            try
            {
                while (true)
                {
                    var message = new MemoryStream();
                    byte type, status;
                    do
                    {
                        byte[] header = reader.ReadBytes(8);
                        type = header[0];
                        status = header[1];
                        byte[] data = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                        message.Write(data, 0, data.Length);
                    } while ((status & 1) == 0);
                    message.Position = 0;
                    Reply(stream, type, new BinaryReader(message, Encoding.Unicode));
                }
            }
            catch (Exception)
            {
                stream.Close();
            }
        }

        private static void Reply(NetworkStream stream, byte type, BinaryReader request)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply, Encoding.Unicode);
            if (type == 0x12)
            {
                w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
            }
            else if (type == 0x10)
            {
                // The login request is never read here, so any user name and password get the same
                // reply, whereas SQL Server checks the credentials.
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + 1 + 2 * "Stubs".Length + 4));
                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                WriteText(w, "Stubs", 1);
                w.Write(new byte[] { 0x0C, 0x00, 0x00, 0x00 });
                w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                w.Write(collation);
                w.Write((byte)0x00);
                WriteDone(w, 0xFD, 0);
            }
            else if (type == 0x03)
            {
                request.ReadBytes(request.ReadInt32() - 4);
                string name = new string(request.ReadChars(request.ReadUInt16()));
                request.ReadUInt16();
                var parameters = new Dictionary<string, object>();
                while (request.BaseStream.Position < request.BaseStream.Length)
                {
                    string parameter = new string(request.ReadChars(request.ReadByte()));
                    request.ReadByte();
                    parameters[parameter] = ReadValue(request);
                }
                Console.WriteLine(name + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
                // Procedure bodies are not compiled as SQL Server would do it: each IF @name =
                // 'text' BEGIN ... END block is kept or cut by comparing the passed value as a
                // string, and any other T-SQL reaches SQLite unchanged.
                bool ok = Run(Regex.Replace(procedures[name], @"IF\s+(@\w+)\s*=\s*'([^']*)'\s*BEGIN(.*?)\bEND\b",
                    m => Equals(parameters[m.Groups[1].Value], m.Groups[2].Value) ? m.Groups[3].Value : "", RegexOptions.Singleline), parameters, w);
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, 0xFE, ok ? 0 : 2);
            }
            else if (type == 0x01)
            {
                request.ReadBytes(request.ReadInt32() - 4);
                string batch = new string(request.ReadChars((int)(request.BaseStream.Length - request.BaseStream.Position) / 2));
                Console.WriteLine(batch);
                WriteDone(w, 0xFD, Run(batch, new Dictionary<string, object>(), w) ? 0 : 2);
            }
            byte[] data = reply.ToArray();
            for (int offset = 0, id = 1; offset < data.Length || offset == 0; offset += 4088, id++)
            {
                int length = Math.Min(4088, data.Length - offset);
                stream.Write(new byte[] { 0x04, (byte)(offset + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        private static object ReadValue(BinaryReader request)
        {
            byte type = request.ReadByte();
            if (type == 0xE7)
            {
                request.ReadBytes(7);
                ushort length = request.ReadUInt16();
                return length == 0xFFFF ? (object)DBNull.Value : new string(request.ReadChars(length / 2));
            }
            if (type == 0x6F)
            {
                request.ReadByte();
                return request.ReadByte() == 0 ? (object)DBNull.Value
                    : new DateTime(1900, 1, 1).AddDays(request.ReadInt32()).AddMilliseconds(request.ReadUInt32() * 10 / 3.0);
            }
            if (type == 0x6A || type == 0x6C)
            {
                request.ReadByte();
                request.ReadByte();
                byte scale = request.ReadByte();
                byte length = request.ReadByte();
                if (length == 0)
                    return DBNull.Value;
                bool positive = request.ReadByte() == 1;
                byte[] magnitude = request.ReadBytes(length - 1).Concat(new byte[12]).ToArray();
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
            }
            // Parameter types not handled above throw, and Serve then just closes the connection,
            // whereas SQL Server accepts many more types and reports errors to the client.
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }

        private static bool Run(string sql, Dictionary<string, object> parameters, BinaryWriter w)
        {
            lock (db)
            {
                try
                {
                    // Statements are split at every semicolon, even one inside a quoted string,
                    // unlike SQL Server, which parses the whole batch.
                    foreach (string statement in sql.Split(';').Where(s => s.Trim() != ""))
                    {
                        using (var command = new SqliteCommand(statement, db))
                        {
                            foreach (var parameter in parameters)
                                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                            using (SqliteDataReader reader = command.ExecuteReader())
                            {
                                if (reader.FieldCount == 0)
                                    continue;
                                w.Write((byte)0x81);
                                w.Write((ushort)reader.FieldCount);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Every column is described with the same fixed type bytes and
                                    // each value goes out as text, dates as yyyy-MM-dd HH:mm:ss
                                    // and numbers in invariant form, whereas SQL Server sends each
                                    // column's own type.
                                    w.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F });
                                    w.Write(collation);
                                    WriteText(w, reader.GetName(i), 1);
                                }
                                int rows = 0;
                                for (; reader.Read(); rows++)
                                {
                                    w.Write((byte)0xD1);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        object value = reader.GetValue(i);
                                        if (value is DBNull)
                                            w.Write((ushort)0xFFFF);
                                        else
                                            WriteText(w, value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture), 0);
                                    }
                                }
                                WriteDone(w, 0xFF, 0x10, rows);
                            }
                        }
                    }
                    return true;
                }
                catch (SqliteException ex)
                {
                    w.Write((byte)0xAA);
                    w.Write((ushort)(4 + 1 + 1 + 2 + 2 * ex.Message.Length + 1 + 1 + 4));
                    // Every SQLite failure is reported with error number 50000 and SQLite's
                    // message, unlike SQL Server's distinct number for each error.
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)ex.Message.Length);
                    w.Write(ex.Message.ToCharArray());
                    w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                    return false;
                }
            }
        }

        private static void WriteText(BinaryWriter w, string text, int lengthBytes)
        {
            if (lengthBytes == 1)
                w.Write((byte)text.Length);
            else
                w.Write((ushort)(2 * text.Length));
            w.Write(text.ToCharArray());
        }

        private static void WriteDone(BinaryWriter w, byte token, int status, long rows = 0)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
