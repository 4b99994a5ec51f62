// Stand-in for SQL Server: speaks TDS 7.4 without encryption on 127.0.0.1 (prelogin, LOGIN7 with SQL logins,
// SQL batches and sp_executesql RPCs with parameters) and answers from the in-memory Catalogue. Not SQL Server;
// see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Accepts clients on a background thread and serves each one on its own thread through a
    /// TdsConnection. The connection reads whole TDS messages, dispatches them by message type and
    /// sends back token streams split into packets of the negotiated size. Statements go to the
    /// shared Catalogue, while each connection keeps its own session state. Unlike SQL Server, a
    /// batch answers with at most one row of one unnamed column.
    /// </summary>
    public sealed class SqlServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Version _version;

        public SqlServer(int port, Version version, Catalogue catalogue)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _version = version;
            Catalogue = catalogue;
        }

        public Catalogue Catalogue { get; }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    return;
                }

                new Thread(() => new TdsConnection(client, _version, Catalogue).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers them with token streams.
    /// </summary>
    internal sealed class TdsConnection
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TabularResult = 0x04;
        private const ushort DoneCount = 0x10, DoneError = 0x02, DoneAttention = 0x20;
        private const byte ResetConnection = 0x08, ResetConnectionSkipTransaction = 0x10;
        private const string ServerName = "STANDIN";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Version _version;
        private readonly Catalogue _catalogue;
        private readonly SessionState _session = new SessionState();
        private int _packetSize = 4096;
        private string _loginDatabase;

        public TdsConnection(TcpClient client, Version version, Catalogue catalogue)
        {
            _client = client;
            _stream = client.GetStream();
            _version = version;
            _catalogue = catalogue;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while (ReadMessage(out type, out status, out message))
                {
                    var response = new TokenWriter();
                    // The reset bits, set when a pooled connection is reused, bring the session back to its state after login.
                    if ((status & (ResetConnection | ResetConnectionSkipTransaction)) != 0)
                    {
                        // Only the database is restored, whereas SQL Server's reset also drops the
                        // session's temporary objects and restores its SET options.
                        _session.Database = _loginDatabase;
                    }

                    switch (type)
                    {
                        case PreLogin:
                            WritePreLoginResponse(response);
                            break;
                        case Login7:
                            if (!LogIn(message, response))
                            {
                                Send(response);
                                return;
                            }

                            break;
                        case SqlBatch:
                            var headersLength = HeadersLength(message);
                            Execute(response, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), new Dictionary<string, object>(), false);
                            break;
                        case Rpc:
                            ExecuteRpc(message, response);
                            break;
                        case Attention:
                            response.Done(0xFD, DoneAttention, 0);
                            break;
                        default:
                            response.Error(new SqlError(40000, 16, "The SQL Server stand-in does not take TDS messages of type " + type + "."));
                            response.Done(0xFD, DoneError, 0);
                            break;
                    }

                    Send(response);
                }
            }
            catch (Exception exception)
            {
                // A broken or closed connection ends this client only.
                Console.Error.WriteLine("SQL Server stand-in: connection closed: " + exception.Message);
            }
            finally
            {
                _client.Close();
            }
        }

        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private bool ReadMessage(out byte type, out byte status, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            status = 0;
            do
            {
                if (!ReadExactly(header))
                {
                    message = null;
                    return false;
                }

                status = body.Length == 0 ? header[1] : status;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(payload))
                {
                    message = null;
                    return false;
                }

                body.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);

            message = body.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }

        private void Send(TokenWriter response)
        {
            var data = response.ToArray();
            var chunk = _packetSize - 8;
            for (var offset = 0; offset == 0 || offset < data.Length; offset += chunk)
            {
                var length = Math.Min(chunk, data.Length - offset);
                var isLast = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(isLast ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Bytes 4 and 5, the SPID, stay zero in every packet, whereas SQL Server puts the
                // session's id there.
                packet[6] = (byte)(offset / chunk + 1);
                Array.Copy(data, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// Options VERSION, ENCRYPTION (not supported: nothing is encrypted), INSTOPT and MARS.
        /// </summary>
        private void WritePreLoginResponse(TokenWriter response)
        {
            var data = new[]
            {
                new byte[] { (byte)_version.Major, (byte)_version.Minor, (byte)(_version.Build >> 8), (byte)_version.Build, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0x00 },
            };
            var tokens = new byte[] { 0x00, 0x01, 0x02, 0x04 };
            var offset = tokens.Length * 5 + 1;
            for (var i = 0; i < tokens.Length; i++)
            {
                response.Byte(tokens[i]).UShortBigEndian(offset).UShortBigEndian(data[i].Length);
                offset += data[i].Length;
            }

            response.Byte(0xFF);
            foreach (var option in data)
            {
                response.Bytes(option);
            }
        }

        private bool LogIn(byte[] message, TokenWriter response)
        {
            Func<int, string> field = offset => Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, offset), BitConverter.ToUInt16(message, offset + 2) * 2);
            var userName = field(40);
            var password = Encoding.Unicode.GetString(DecodePassword(message, BitConverter.ToUInt16(message, 44), BitConverter.ToUInt16(message, 46) * 2));
            var database = field(68);
            _packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(message, 8)));
            try
            {
                if ((message[25] & 0x80) != 0)
                {
                    throw new SqlError(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
                }

                _session.Login = _catalogue.Authenticate(userName, password);
                // Each login starts in master, rather than in the login's own default database as
                // on SQL Server, unless LOGIN7 names a database.
                _session.Database = "master";
                if (database.Length > 0)
                {
                    _catalogue.Use(_session, database, 4060);
                }
            }
            catch (SqlError error)
            {
                response.Error(error);
                response.Done(0xFD, DoneError, 0);
                return false;
            }

            _loginDatabase = _session.Database;
            response.EnvChange(1, _session.Database, "master");
            response.Byte(0xE3).UShort(8).Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0);
            response.EnvChange(4, _packetSize.ToString(), "4096");
            var programName = Encoding.Unicode.GetBytes("SQL Server Stand-In");
            response.Byte(0xAD).UShort(1 + 4 + 1 + programName.Length + 4).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 })
                .Byte((byte)(programName.Length / 2)).Bytes(programName)
                .Byte((byte)_version.Major).Byte((byte)_version.Minor).Byte((byte)(_version.Build >> 8)).Byte((byte)_version.Build);
            response.Done(0xFD, 0, 0);
            return true;
        }

        /// <summary>
        /// LOGIN7 sends the password with the nibbles of each byte swapped and XORed with 0xA5.
        /// </summary>
        private static byte[] DecodePassword(byte[] message, int offset, int length)
        {
            return message.Skip(offset).Take(length).Select(b => (byte)((((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4)) & 0xFF)).ToArray();
        }

        /// <summary>
        /// Takes sp_executesql only: its statement, its parameter declarations and then the parameter values.
        /// </summary>
        private void ExecuteRpc(byte[] message, TokenWriter response)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = HeadersLength(message);
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            try
            {
                // Any procedure other than sp_executesql fails here with error 2812, while SQL
                // Server would run it.
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SqlError(2812, 16, $"Could not find stored procedure '{procedure}'.");
                }

                var values = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < message.Length)
                {
                    var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, TypedValueReader.Read(reader)));
                }

                var parameters = values.Skip(2).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                Execute(response, (string)values[0].Value, parameters, true);
            }
            catch (SqlError error)
            {
                response.Error(error);
                response.Done(0xFE, DoneError, 0);
            }
        }

        private void Execute(TokenWriter response, string sql, IDictionary<string, object> parameters, bool isProcedure)
        {
            var doneToken = isProcedure ? (byte)0xFF : (byte)0xFD;
            try
            {
                var previousDatabase = _session.Database;
                _session.UsedDatabase = false;
                var value = _catalogue.Execute(sql, parameters, _session);
                if (_session.UsedDatabase)
                {
                    response.EnvChange(1, _session.Database, previousDatabase);
                    response.Info(5701, $"Changed database context to '{_session.Database}'.");
                }

                if (value != null)
                {
                    response.Row(value.Value);
                    response.Done(doneToken, DoneCount, 1);
                }
                else
                {
                    response.Done(doneToken, 0, 0);
                }
            }
            catch (SqlError error)
            {
                response.Error(error);
                response.Done(doneToken, DoneError, 0);
            }

            if (isProcedure)
            {
                response.Byte(0x79).Int(0);
                response.Done(0xFE, 0, 0);
            }
        }

        private sealed class TokenWriter
        {
            private readonly MemoryStream _data = new MemoryStream();

            public byte[] ToArray()
            {
                return _data.ToArray();
            }

            public TokenWriter Byte(byte value)
            {
                _data.WriteByte(value);
                return this;
            }

            public TokenWriter Bytes(byte[] value)
            {
                _data.Write(value, 0, value.Length);
                return this;
            }

            public TokenWriter UShort(int value)
            {
                return Bytes(BitConverter.GetBytes((ushort)value));
            }

            public TokenWriter UShortBigEndian(int value)
            {
                return Byte((byte)(value >> 8)).Byte((byte)value);
            }

            public TokenWriter Int(int value)
            {
                return Bytes(BitConverter.GetBytes(value));
            }

            public TokenWriter BVarChar(string value)
            {
                return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                Byte(0xE3).UShort(3 + 2 * (newValue.Length + oldValue.Length)).Byte(type).BVarChar(newValue).BVarChar(oldValue);
            }

            public void Error(SqlError error)
            {
                Message(0xAA, error.Number, error.Class, error.Message);
            }

            public void Info(int number, string text)
            {
                Message(0xAB, number, 0, text);
            }

            public void Done(byte token, ushort status, long rowCount)
            {
                Byte(token).UShort(status).UShort(0).Bytes(BitConverter.GetBytes(rowCount));
            }

            /// <summary>
            /// One unnamed column with one row: an int, or an nvarchar for a string or NULL.
            /// </summary>
            public void Row(object value)
            {
                Byte(0x81).UShort(1).Int(0).UShort(0x0001);
                if (value is int)
                {
                    Byte(0x26).Byte(4).Byte(0).Byte(0xD1).Byte(4).Int((int)value);
                    return;
                }

                Byte(0xE7).UShort(8000).Bytes(Collation).Byte(0).Byte(0xD1);
                var text = value as string;
                if (text == null)
                {
                    UShort(0xFFFF);
                }
                else
                {
                    UShort(text.Length * 2).Bytes(Encoding.Unicode.GetBytes(text));
                }
            }

            private void Message(byte token, int number, byte errorClass, string text)
            {
                Byte(token).UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4)
                    .Int(number).Byte(1).Byte(errorClass).UShort(text.Length).Bytes(Encoding.Unicode.GetBytes(text))
                    .BVarChar(ServerName).BVarChar(string.Empty).Int(1);
            }
        }
    }

    /// <summary>
    /// Reads a TYPE_INFO and the value that follows it, for the types that clients send as parameters.
    /// </summary>
    internal static class TypedValueReader
    {
        public static object Read(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x30:
                    return (int)reader.ReadByte();
                case 0x32:
                    return (int)reader.ReadByte();
                case 0x34:
                    return (int)reader.ReadInt16();
                case 0x38:
                    return reader.ReadInt32();
                case 0x7F:
                    return reader.ReadInt64();
                case 0x26:
                case 0x68:
                    reader.ReadByte();
                    return ReadInteger(reader, reader.ReadByte());
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    var isUnicode = type == 0xE7 || type == 0xEF;
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    var bytes = maxLength == 0xFFFF ? ReadPartiallyLengthPrefixed(reader) : ReadUShortPrefixed(reader);
                    return bytes == null ? null : (isUnicode ? Encoding.Unicode : Encoding.GetEncoding(28591)).GetString(bytes);
                case 0xA5:
                case 0xAD:
                    return reader.ReadUInt16() == 0xFFFF ? ReadPartiallyLengthPrefixed(reader) : ReadUShortPrefixed(reader);
                default:
                    throw new SqlError(40000, 16, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
            }
        }

        private static object ReadInteger(BinaryReader reader, int length)
        {
            switch (length)
            {
                case 0:
                    return null;
                case 1:
                    return (int)reader.ReadByte();
                case 2:
                    return (int)reader.ReadInt16();
                case 4:
                    return reader.ReadInt32();
                default:
                    return reader.ReadInt64();
            }
        }

        private static byte[] ReadUShortPrefixed(BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPartiallyLengthPrefixed(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            var data = new MemoryStream();
            for (var length = reader.ReadInt32(); length > 0; length = reader.ReadInt32())
            {
                data.Write(reader.ReadBytes(length), 0, length);
            }

            return data.ToArray();
        }
    }
}
