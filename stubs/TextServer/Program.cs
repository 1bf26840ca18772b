// Stand-in for the central SQL Server text database: just enough TDS 7.4 (no TLS) for System.Data.SqlClient, over a SQLite file.
// Usage: TextServer <port> <SQLite file>. It listens on 127.0.0.1 and runs each stored procedure as one SELECT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace MelbeBex.TextServer
{
    public class Program
    {
        private static readonly Dictionary<String, String> procedures = new Dictionary<String, String>
        {
            { "SelectByTextId", "SELECT TextDescription FROM Texts WHERE TextId = @text_id AND LanguageId = @language_id" },
            { "PocketPcGetTexts", "SELECT TextId, TextDescription FROM Texts WHERE LanguageId = @language_id AND Development = 0" },
            { "GetTextsOnLanguage_IncludingDevelopmentTexts", "SELECT TextId, TextDescription FROM Texts WHERE LanguageId = @language_id" },
            { "GetTextResources", "SELECT TextId, TextDescription FROM Texts WHERE LanguageId = @LanguageId AND (@dateFilter IS NULL OR Modified > @dateFilter) AND Development = 0" },
            { "GetTextResources_IncludingDevelopmentTexts", "SELECT TextId, TextDescription FROM Texts WHERE LanguageId = @LanguageId AND (@dateFilter IS NULL OR Modified > @dateFilter)" },
            { "LanguageSelect", "SELECT LanguageId, LanguageShort, Language FROM Languages" },
            { "GetTestiska", "SELECT TextId, TextDescription FROM Texts WHERE Development = 1 ORDER BY LanguageId" }
        };

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly Byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static String connectionString;

        public static void Main(String[] args)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS Languages (LanguageId INTEGER PRIMARY KEY, LanguageShort TEXT, Language TEXT);"
                    + "CREATE TABLE IF NOT EXISTS Texts (TextId INTEGER, LanguageId INTEGER, TextDescription TEXT, Development INTEGER NOT NULL DEFAULT 0, Modified TEXT)";
                cmd.ExecuteNonQuery();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Int32 packetSize = 4096;
                try
                {
                    while (true)
                    {
                        Byte type;
                        Byte[] message = ReadMessage(stream, out type);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, then ENCRYPTION = not supported, so that no TLS starts.
                            Send(stream, packetSize, new Byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            packetSize = BitConverter.ToInt32(message, 8);
                            // Any user, password and database are accepted, and the client's
                            // packet size is taken as it is. SQL Server checks the login and
                            // confirms the packet size with an ENVCHANGE of its own.
                            Send(stream, packetSize, Login());
                        }
                        else if (type == 0x03)
                        {
                            // Only prelogin, login and RPC messages get an answer. Any other
                            // message, such as a SQL batch or an attention, is read and left
                            // unanswered, where SQL Server would reply.
                            Send(stream, packetSize, Rpc(message));
                        }
                    }
                }
                catch (Exception)
                {
                    // The client went away, or sent what this stand-in cannot answer: the connection ends.
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message; a reused pooled connection (status 0x08) needs no answer of its own.
        /// </summary>
        private static Byte[] ReadMessage(Stream stream, out Byte type)
        {
            MemoryStream message = new MemoryStream();
            Byte[] header = new Byte[8];
            do
            {
                stream.ReadExactly(header);
                Byte[] body = new Byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply as tabular-result packets of the negotiated size.
        /// </summary>
        private static void Send(Stream stream, Int32 packetSize, Byte[] payload)
        {
            Int32 chunk = packetSize - 8;
            Byte packetId = 1;
            for (Int32 offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
            {
                Int32 length = Math.Min(chunk, payload.Length - offset);
                Boolean last = offset + length >= payload.Length;
                stream.Write(new Byte[] { 0x04, (Byte)(last ? 1 : 0), (Byte)((length + 8) >> 8), (Byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
            }
        }

        private static Byte[] Login()
        {
            MemoryStream payload = new MemoryStream();
            BinaryWriter w = new BinaryWriter(payload);
            // ENVCHANGE: the SQL collation.
            w.Write((Byte)0xE3);
            w.Write((UInt16)(3 + collation.Length));
            w.Write((Byte)7);
            w.Write((Byte)collation.Length);
            w.Write(collation);
            w.Write((Byte)0);
            // LOGINACK: TDS 7.4 and the server's name and version.
            String name = "TextServer";
            w.Write((Byte)0xAD);
            w.Write((UInt16)(10 + 2 * name.Length));
            w.Write(new Byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            WriteName(w, name);
            w.Write(new Byte[] { 11, 0, 0, 0 });
            WriteDone(w, 0xFD, 0);
            return payload.ToArray();
        }

        private static Byte[] Rpc(Byte[] message)
        {
            // Skips ALL_HEADERS, then reads the procedure's name, the option flags and the parameters.
            Int32 pos = BitConverter.ToInt32(message, 0);
            Int32 nameLength = BitConverter.ToUInt16(message, pos) * 2;
            String procedure = Encoding.Unicode.GetString(message, pos + 2, nameLength);
            pos += 2 + nameLength + 2;

            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                // A procedure name not in the table throws here, so the connection ends with no
                // reply; SQL Server answers a missing procedure with an ERROR token and keeps the
                // connection.
                cmd.CommandText = procedures[procedure];
                while (pos < message.Length)
                {
                    String parameter = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 1 + message[pos] * 2 + 1;
                    cmd.Parameters.AddWithValue(parameter, ReadValue(message, ref pos));
                }

                MemoryStream payload = new MemoryStream();
                BinaryWriter w = new BinaryWriter(payload);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // COLMETADATA: INTEGER columns as INTN 4, the others as NVARCHAR(4000).
                    Boolean[] isInt = new Boolean[reader.FieldCount];
                    w.Write((Byte)0x81);
                    w.Write((UInt16)reader.FieldCount);
                    for (Int32 i = 0; i < reader.FieldCount; i++)
                    {
                        isInt[i] = reader.GetDataTypeName(i) == "INTEGER";
                        w.Write((UInt32)0);
                        w.Write((UInt16)0x01);
                        if (isInt[i])
                        {
                            w.Write(new Byte[] { 0x26, 4 });
                        }
                        else
                        {
                            w.Write((Byte)0xE7);
                            w.Write((UInt16)8000);
                            w.Write(collation);
                        }
                        WriteName(w, reader.GetName(i));
                    }

                    Int64 rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((Byte)0xD1);
                        for (Int32 i = 0; i < reader.FieldCount; i++)
                        {
                            if (isInt[i])
                            {
                                if (reader.IsDBNull(i))
                                {
                                    w.Write((Byte)0);
                                }
                                else
                                {
                                    w.Write((Byte)4);
                                    w.Write(reader.GetInt32(i));
                                }
                            }
                            else
                            {
                                Byte[] text = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(reader.GetString(i));
                                w.Write((UInt16)(text == null ? 0xFFFF : text.Length));
                                w.Write(text ?? new Byte[0]);
                            }
                        }
                    }
                    // The reply ends with this single DONEPROC; SQL Server also sends a
                    // RETURNSTATUS token with the procedure's return value.
                    WriteDone(w, 0xFE, rows);
                }
                return payload.ToArray();
            }
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: INTN, DATETIMN or NVARCHAR (with PLP for NVARCHAR(MAX)).
        /// </summary>
        private static Object ReadValue(Byte[] message, ref Int32 pos)
        {
            Byte type = message[pos++];
            if (type == 0x26 || type == 0x6F)
            {
                Int32 length = message[pos + 1];
                pos += 2 + length;
                if (length == 0)
                    return DBNull.Value;
                Int32 at = pos - length;
                if (type == 0x6F)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, at)).AddMilliseconds(BitConverter.ToUInt32(message, at + 4) * 10 / 3.0);
                return length == 8 ? BitConverter.ToInt64(message, at) : length == 4 ? BitConverter.ToInt32(message, at) : length == 2 ? BitConverter.ToInt16(message, at) : message[at];
            }
            if (type != 0xE7)
                throw new NotSupportedException("Parameter type " + type);

            Boolean plp = BitConverter.ToUInt16(message, pos) == 0xFFFF;
            pos += 2 + collation.Length;
            if (!plp)
            {
                Int32 length = BitConverter.ToUInt16(message, pos);
                pos += 2;
                if (length == 0xFFFF)
                    return DBNull.Value;
                pos += length;
                return Encoding.Unicode.GetString(message, pos - length, length);
            }

            Boolean isNull = BitConverter.ToUInt64(message, pos) == UInt64.MaxValue;
            pos += 8;
            if (isNull)
                return DBNull.Value;
            MemoryStream text = new MemoryStream();
            for (Int32 chunk = BitConverter.ToInt32(message, pos); chunk != 0; chunk = BitConverter.ToInt32(message, pos))
            {
                text.Write(message, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void WriteName(BinaryWriter w, String name)
        {
            w.Write((Byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// DONE (0xFD) or DONEPROC (0xFE), final, with its row count.
        /// </summary>
        private static void WriteDone(BinaryWriter w, Byte token, Int64 rows)
        {
            w.Write(token);
            w.Write((UInt16)(rows > 0 ? 0x10 : 0));
            w.Write((UInt16)0);
            w.Write(rows);
        }
    }
}
