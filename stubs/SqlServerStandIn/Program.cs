/*
 * STAND-IN, not a real SQL Server: a small replacement for a parent SQL Server instance and its
 * SQL Server Browser, written from what RANUManager asks of them, so that RANUManager's List and
 * Kill can run on a machine without SQL Server. It listens on 127.0.0.1 only:
 *  - UDP 1434 (Browser): answers an instance query (0x04, name, 0x00) for the instance names it
 *    was started with, giving its TCP port.
 *  - TCP (TDS): PRELOGIN without encryption, LOGIN7 (it admits any Windows sign-in token it is
 *    given), and SQL batches: "use master" gives DONE, "select <columns> from
 *    sys.dm_os_child_instances" gives one row per child instance, anything else a TDS error.
 * The child instances are read from a text file at each query, one line each:
 * owner TAB instance pipe name TAB OS process id. heart_beat is "alive" when a process with that
 * id runs on this machine, else "dead".
 *
 * Usage: SqlServerStandIn.exe <instances file> [tcp port, default 1433] [instance name ...]
 * (default instance names: SQLEXPRESS QSRNVivo)
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZENMEREX.Stubs.SqlServerStandIn
{
    /// <summary>
    /// Start binds a loopback TCP listener and the Browser UDP port, then gives each accepted
    /// client its own background thread, where Serve reads whole TDS messages and answers PRELOGIN,
    /// LOGIN7 and SQL batches in turn. Replies are built as token byte arrays joined by Concat and
    /// split into reply packets by WriteMessage. The instances file path is a static field set by
    /// Start and read again at every child-instance query.
    /// </summary>
    public class Program
    {
        private const int BROWSER_PORT = 1434;
        private const int PACKET_SIZE = 4096;
        private const byte PACKET_SQL_BATCH = 0x01;
        private const byte PACKET_REPLY = 0x04;
        private const byte PACKET_LOGIN7 = 0x10;
        private const byte PACKET_PRELOGIN = 0x12;
        private static readonly string[] Columns =
            { "owning_principal_name", "instance_pipe_name", "os_process_id", "heart_beat" };

        private static readonly Regex UseMaster = new Regex(@"^\s*use\s+master\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ChildInstances = new Regex(
            @"^\s*select\s+(.+?)\s+from\s+sys\.dm_os_child_instances\s*$", RegexOptions.IgnoreCase);

        private static string myInstancesFile;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("SqlServerStandIn.exe <instances file> [tcp port] [instance name ...]");
                return;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            string[] names = { "SQLEXPRESS", "QSRNVivo" };
            if (args.Length > 2)
            {
                names = new string[args.Length - 2];
                Array.Copy(args, 2, names, 0, names.Length);
            }
            Start(args[0], port, names);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + " for " + string.Join(", ", names));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts the Browser and TDS listeners on background threads and returns.
        /// </summary>
        public static void Start(string anInstancesFile, int aPort, string[] anInstanceNames)
        {
            myInstancesFile = anInstancesFile;
            TcpListener listener = new TcpListener(IPAddress.Loopback, aPort);
            listener.Start();
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, BROWSER_PORT));
            Background(() => Browse(browser, aPort, anInstanceNames));
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => Serve(client));
                }
            });
        }

        private static void Background(ThreadStart aStart)
        {
            new Thread(aStart) { IsBackground = true }.Start();
        }

        private static void Browse(UdpClient aBrowser, int aPort, string[] anInstanceNames)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = aBrowser.Receive(ref from);
                if (request.Length < 2 || request[0] != 0x04)
                {
                    continue;
                }
                string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                // Every accepted name is answered with the same TCP port, unlike the real SQL
                // Server Browser, where each named instance reports its own port; requests of any
                // other kind are skipped, while the real Browser also answers enumeration
                // requests.
                if (Array.Exists(anInstanceNames, n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName +
                        ";InstanceName;" + name + ";IsClustered;No;Version;9.00.1399.06;tcp;" + aPort + ";;");
                    // The response (0x05, 2-byte length, text) is laid out as a TDS token is.
                    byte[] reply = Token(0x05, text);
                    aBrowser.Send(reply, reply.Length, from);
                }
            }
        }

        private static void Serve(TcpClient aClient)
        {
            using (aClient)
            using (NetworkStream stream = aClient.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        byte[] reply;
                        switch (type)
                        {
                            case PACKET_PRELOGIN:
                                // VERSION (9.0.1399) and ENCRYPTION = not supported, then the terminator.
                                reply = new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF,
                                    9, 0, 0x05, 0x77, 0, 0, 0x02 };
                                break;
                            case PACKET_LOGIN7:
                                // The login reply is only LOGINACK and DONE; the real server also
                                // sends ENVCHANGE tokens, such as the current database and packet
                                // size, which this stub never sends.
                                reply = Concat(LoginAck(), Done(0, 0));
                                break;
                            case PACKET_SQL_BATCH:
                                // ALL_HEADERS comes first; its first 4 bytes are its total length.
                                int headers = BitConverter.ToInt32(message, 0);
                                reply = Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers));
                                break;
                            default:
                                reply = Error("Request type 0x" + type.ToString("X2") + " is not served by the stand-in");
                                break;
                        }
                        WriteMessage(stream, reply);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] Batch(string aSql)
        {
            if (UseMaster.IsMatch(aSql))
            {
                // Switching to master gives a bare DONE here, without the database-change
                // ENVCHANGE token the real server returns.
                return Done(0, 0);
            }
            Match select = ChildInstances.Match(aSql);
            if (!select.Success)
            {
                return Error("The stand-in does not serve: " + aSql.Trim());
            }
            List<int> columns = new List<int>();
            foreach (string column in select.Groups[1].Value.Split(','))
            {
                int index = Array.IndexOf(Columns, column.Trim().ToLowerInvariant());
                if (index < 0)
                {
                    return Error("Invalid column name '" + column.Trim() + "'.");
                }
                columns.Add(index);
            }
            return ChildInstanceRows(columns);
        }

        private static byte[] ChildInstanceRows(List<int> aColumns)
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tokens, Encoding.Unicode);
            // COLMETADATA: NVARCHAR(256) columns, and the process id as a nullable INT (INTN).
            w.Write((byte)0x81);
            w.Write((short)aColumns.Count);
            foreach (int column in aColumns)
            {
                // UserType (4 bytes), then Flags: nullable.
                w.Write(0);
                w.Write((short)0x0001);
                if (column == 2)
                {
                    w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((short)512);
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                WriteBVarChar(w, Columns[column]);
            }
            int rows = 0;
            foreach (string line in File.ReadAllLines(myInstancesFile))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 3)
                {
                    continue;
                }
                int processId = int.Parse(fields[2].Trim());
                string heartbeat = IsRunning(processId) ? "alive" : "dead";
                w.Write((byte)0xD1);
                foreach (int column in aColumns)
                {
                    if (column == 2)
                    {
                        w.Write((byte)4);
                        w.Write(processId);
                    }
                    else
                    {
                        byte[] value = Encoding.Unicode.GetBytes(column == 3 ? heartbeat : fields[column]);
                        w.Write((short)value.Length);
                        w.Write(value);
                    }
                }
                rows++;
            }
            w.Flush();
            return Concat(tokens.ToArray(), Done(0x10, rows));
        }

        private static bool IsRunning(int aProcessId)
        {
            try
            {
                return !Process.GetProcessById(aProcessId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static byte[] LoginAck()
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body, Encoding.Unicode);
            w.Write((byte)0x01);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, "SQL Server stand-in");
            w.Write(new byte[] { 9, 0, 0x05, 0x77 });
            w.Flush();
            return Token(0xAD, body.ToArray());
        }

        private static byte[] Error(string aMessage)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body, Encoding.Unicode);
            w.Write(208);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((short)aMessage.Length);
            w.Write(Encoding.Unicode.GetBytes(aMessage));
            WriteBVarChar(w, Environment.MachineName);
            WriteBVarChar(w, "");
            w.Write(1);
            w.Flush();
            return Concat(Token(0xAA, body.ToArray()), Done(0x02, 0));
        }

        private static byte[] Done(short aStatus, long aRowCount)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            w.Write((byte)0xFD);
            w.Write(aStatus);
            w.Write((short)0xC1);
            w.Write(aRowCount);
            return body.ToArray();
        }

        private static byte[] Token(byte aType, byte[] aBody)
        {
            byte[] token = new byte[aBody.Length + 3];
            token[0] = aType;
            token[1] = (byte)aBody.Length;
            token[2] = (byte)(aBody.Length >> 8);
            aBody.CopyTo(token, 3);
            return token;
        }

        private static void WriteBVarChar(BinaryWriter aWriter, string aText)
        {
            aWriter.Write((byte)aText.Length);
            aWriter.Write(Encoding.Unicode.GetBytes(aText));
        }

        private static byte[] Concat(byte[] aFirst, byte[] aSecond)
        {
            byte[] both = new byte[aFirst.Length + aSecond.Length];
            aFirst.CopyTo(both, 0);
            aSecond.CopyTo(both, aFirst.Length);
            return both;
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end-of-message; null at end of
        /// stream.
        /// </summary>
        private static byte[] ReadMessage(Stream aStream, out byte aType)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            aType = 0;
            do
            {
                if (!ReadFully(aStream, header, 8))
                {
                    return null;
                }
                aType = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(aStream, payload, payload.Length))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream aStream, byte[] aBuffer, int aCount)
        {
            int read = 0;
            while (read < aCount)
            {
                int n = aStream.Read(aBuffer, read, aCount - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream aStream, byte[] aPayload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Reply packets are always cut at a fixed 4096 bytes, whereas the real server uses
                // the packet size agreed at login.
                int length = Math.Min(PACKET_SIZE - 8, aPayload.Length - offset);
                bool last = offset + length == aPayload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = PACKET_REPLY;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(aPayload, offset, packet, 8, length);
                aStream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < aPayload.Length);
        }
    }
}
