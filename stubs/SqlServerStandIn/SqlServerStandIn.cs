// Stand-in for SQL Server, which can't be had here: it answers the TDS login exchange only
// (PRELOGIN without encryption, then LOGIN7), accepting a login whose user, password and database
// are among those given to it at start and refusing the others as SQL Server does (error 18456 for
// a wrong user or password, 4060 for a database it does not hold).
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
    public class SqlServerLoginStandIn
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, TabularResult = 0x04;
        private readonly TcpListener listener;
        private readonly IList<Tuple<string, string, string>> logins;

        /// <param name="logins">user, password, database</param>
        public SqlServerLoginStandIn(int port, IList<Tuple<string, string, string>> logins)
        {
            this.logins = logins;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] body;
                    while (ReadMessage(stream, out type, out body))
                    {
                        // Only PRELOGIN and LOGIN7 get an answer, so any other message, such as a
                        // SQL batch, is read and dropped without a reply. SQL Server would answer
                        // it, so a client that goes on to run queries waits here.
                        if (type == PreLogin) WriteMessage(stream, PreLoginAnswer());
                        else if (type == Login7) WriteMessage(stream, LoginAnswer(body));
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>Reads the packets of one message; false when the client closed.</summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] body)
        {
            var message = new MemoryStream();
            type = 0;
            byte status;
            do
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) { body = null; return false; }
                type = header[0];
                status = header[1];
                int length = (header[2] << 8) | header[3];
                byte[] data = ReadExactly(stream, length - 8);
                if (data == null) { body = null; return false; }
                message.Write(data, 0, data.Length);
            } while ((status & 0x01) == 0);
            body = message.ToArray();
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void WriteMessage(Stream stream, byte[] body)
        {
            var header = new byte[] { TabularResult, 0x01, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0 };
            stream.Write(header, 0, 8);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>VERSION, and ENCRYPTION = not supported, so that no TLS follows.</summary>
        private static byte[] PreLoginAnswer()
        {
            return new byte[]
            {
                0x00, 0, 11, 0, 6,      // VERSION at 11, 6 bytes
                0x01, 0, 17, 0, 1,      // ENCRYPTION at 17, 1 byte
                0xFF,
                15, 0, 0x07, 0xD0, 0, 0, // 15.0.2000.0
                0x02                     // ENCRYPT_NOT_SUP
            };
        }

        private byte[] LoginAnswer(byte[] login)
        {
            string user = LoginString(login, 40, false);
            string password = LoginString(login, 44, true);
            string database = LoginString(login, 68, false);
            var answer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            if (!logins.Any(l => l.Item1 == user && l.Item2 == password))
            {
                Error(answer, 18456, 14, "Login failed for user '" + user + "'.");
            }
            else if (!logins.Any(l => l.Item1 == user && l.Item2 == password && string.Equals(l.Item3, database, StringComparison.OrdinalIgnoreCase)))
            {
                Error(answer, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                Error(answer, 18456, 14, "Login failed for user '" + user + "'.");
            }
            else
            {
                const string program = "SQL Server stand-in";
                // Unlike SQL Server, the success answer holds only LOGINACK and DONE, with no
                // ENVCHANGE tokens for database, packet size or collation.
                answer.Write((byte)0xAD);                                   // LOGINACK
                answer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
                answer.Write((byte)1);                                      // T-SQL
                answer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });        // TDS 7.4
                answer.Write((byte)program.Length);
                answer.Write(Encoding.Unicode.GetBytes(program));
                answer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                Done(answer, 0x0000);
                return ((MemoryStream)answer.BaseStream).ToArray();
            }
            Done(answer, 0x0002);
            return ((MemoryStream)answer.BaseStream).ToArray();
        }

        /// <summary>A LOGIN7 text: offset and length (in characters) at the given place.</summary>
        private static string LoginString(byte[] login, int at, bool password)
        {
            int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2);
            byte[] text = login.Skip(offset).Take(length * 2).ToArray();
            if (password)
            {
                // The client swaps the nibbles of each byte and XORs it with 0xA5.
                text = text.Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)((b << 4) | (b >> 4))).ToArray();
            }
            return Encoding.Unicode.GetString(text);
        }

        private static void Error(BinaryWriter answer, int number, byte severity, string message)
        {
            const string server = "stand-in";
            answer.Write((byte)0xAA);
            answer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            answer.Write(number);
            answer.Write((byte)1);          // state
            answer.Write(severity);
            answer.Write((ushort)message.Length);
            answer.Write(Encoding.Unicode.GetBytes(message));
            answer.Write((byte)server.Length);
            answer.Write(Encoding.Unicode.GetBytes(server));
            answer.Write((byte)0);          // no procedure
            answer.Write(1);                // line
        }

        private static void Done(BinaryWriter answer, ushort status)
        {
            answer.Write((byte)0xFD);
            answer.Write(status);
            answer.Write((ushort)0);
            answer.Write(0L);
        }
    }

    public static class Program
    {
        /// <summary>SqlServerStandIn.exe port user:password:database ...</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SqlServerStandIn.exe <port> <user:password:database> ...");
                return 1;
            }
            var logins = args.Skip(1).Select(a => a.Split(':')).Select(p => Tuple.Create(p[0], p[1], p[2])).ToList();
            var server = new SqlServerLoginStandIn(int.Parse(args[0]), logins);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + " (" + logins.Count + " logins). Ctrl+C stops it.");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
