// Stand-in for the game's login server, for the launcher's tests and local tries; it is not the
// game's server. It answers only the packets that TelteMex.RfSession sends, laid out as RfSession
// reads them: a little-endian u16 total length (header included), a u16 id, then the payload.
// Start: LoginServer.exe <port, 0 for any free one> [--account <login> <password>]...
//        [--world <name> <IPv4 address> <port>]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LoginServerStub
{
    public sealed class StubWorld
    {
        public string Name, Address;
        public ushort Port;
    }

    public sealed class LoginServer : IDisposable
    {
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        readonly Dictionary<string, string> accounts;
        readonly List<StubWorld> worlds;
        readonly TcpListener listener;
        readonly Random random = new Random();

        public LoginServer(int port, Dictionary<string, string> accounts, List<StubWorld> worlds)
        {
            this.accounts = accounts;
            this.worlds = worlds;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Dispose() { listener.Stop(); }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte mask = 0, key = 0;
                bool signedIn = false;
                try
                {
                    while (true)
                    {
                        byte[] header = Read(stream, 4);
                        int length = BitConverter.ToUInt16(header, 0);
                        ushort id = BitConverter.ToUInt16(header, 2);
                        if (length < 4) return;
                        byte[] body = Read(stream, length - 4);
                        if (id == 3093)
                        {
                            // The client derives its key as the u16 plus 3, truncated to a byte.
                            ushort seed;
                            lock (random) { mask = (byte)random.Next(256); seed = (ushort)random.Next(65536); }
                            key = (byte)(seed + 3);
                            Send(stream, 3349, new[] { mask }.Concat(BitConverter.GetBytes(seed)).ToArray());
                        }
                        else if (id == 789 && body.Length >= 26)
                        {
                            string login = Decode(body, 0, mask, key), password = Decode(body, 13, mask, key), expected;
                            signedIn = accounts.TryGetValue(login, out expected) && expected == password;
                            uint serial;
                            lock (random) serial = (uint)random.Next(1, int.MaxValue);
                            Send(stream, 1045, new[] { (byte)(signedIn ? 0 : 6) }.Concat(BitConverter.GetBytes(serial)).Concat(BitConverter.GetBytes(0u)).ToArray());
                        }
                        else if (id == 1301 && signedIn)
                        {
                            Send(stream, 1557, WorldList());
                            Send(stream, 17173, new byte[0]);
                        }
                        else if (id == 1813 && signedIn && body.Length >= 2)
                        {
                            int index = BitConverter.ToUInt16(body, 0);
                            byte[] answer = new byte[24];
                            IPAddress address;
                            if (index < worlds.Count && IPAddress.TryParse(worlds[index].Address, out address))
                            {
                                Buffer.BlockCopy(address.GetAddressBytes(), 0, answer, 1, 4);
                                Buffer.BlockCopy(BitConverter.GetBytes(worlds[index].Port), 0, answer, 5, 2);
                                byte[] sessionKey = new byte[16];
                                lock (random) random.NextBytes(sessionKey);
                                Buffer.BlockCopy(sessionKey, 0, answer, 7, 16);
                            }
                            else answer[0] = 1;
                            Send(stream, 2069, answer);
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        static string Decode(byte[] data, int offset, byte mask, byte key)
        {
            byte[] plain = new byte[13];
            for (int i = 0; i < 13; i++) plain[i] = (byte)((data[offset + i] ^ key) - 1 - mask);
            return Cp1251.GetString(plain).TrimEnd('\0');
        }

        byte[] WorldList()
        {
            // RfSession.ParseWorlds reads the count at byte 3, and each world as two bytes, a name
            // length, the name and one more byte; the first world's two bytes start at the count.
            var data = new List<byte> { 0, 0, 0 };
            for (int i = 0; i < worlds.Count; i++)
            {
                byte[] name = Cp1251.GetBytes(worlds[i].Name);
                data.Add(i == 0 ? (byte)worlds.Count : (byte)0);
                data.Add(0);
                data.Add((byte)name.Length);
                data.AddRange(name);
                data.Add(0);
            }
            return data.ToArray();
        }

        static void Send(NetworkStream stream, ushort id, byte[] payload)
        {
            byte[] packet = BitConverter.GetBytes((ushort)(payload.Length + 4)).Concat(BitConverter.GetBytes(id)).Concat(payload).ToArray();
            stream.Write(packet, 0, packet.Length);
        }

        static byte[] Read(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            for (int offset = 0, n; offset < length; offset += n)
                if ((n = stream.Read(data, offset, length - offset)) == 0) throw new EndOfStreamException();
            return data;
        }

        public static int Main(string[] args)
        {
            var accounts = new Dictionary<string, string>();
            var worlds = new List<StubWorld>();
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("LoginServer <port> [--account login password]... [--world name address port]..."); return 2; }
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--account" && i + 2 < args.Length) { accounts[args[i + 1]] = args[i + 2]; i += 2; }
                else if (args[i] == "--world" && i + 3 < args.Length) { worlds.Add(new StubWorld { Name = args[i + 1], Address = args[i + 2], Port = ushort.Parse(args[i + 3]) }); i += 3; }
                else { Console.Error.WriteLine("Unknown argument: " + args[i]); return 2; }
            }
            using (var server = new LoginServer(port, accounts, worlds))
            {
                Console.WriteLine("LoginServer stand-in on 127.0.0.1:" + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
