/*
 * Logs in to a login server over TCP and turns the chosen world's reply into a launch block for
 * the game client. Authenticate must run first: it connects, exchanges a check packet, sends
 * masked credentials, and stores the session serial and type. SelectWorld then uses those stored
 * values on the same socket. Every packet has a 4-byte header (total length, then id), and
 * ReadUntil drops packets that it is not waiting for. Cancelling the token closes the socket,
 * which makes a blocked read fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelteMex
{
    /// <summary>
    /// Owns one login connection; it is not built for use from more than one thread, since reads
    /// and writes share one stream with no locking.
    /// </summary>
    public sealed class RfSession : IDisposable
    {
        /// <summary>
        /// serial and type come from the login reply and are later mixed into the launch block;
        /// credentials are kept so ReadUntil can resend them when the server asks.
        /// </summary>
        TcpClient client; NetworkStream stream; byte[] credentials; uint serial, type;
        readonly CancellationToken token;
        readonly CancellationTokenRegistration cancel;
        readonly Action<string> log;
        public RfSession(CancellationToken cancellation, Action<string> trace = null)
        {
            token = cancellation;
            log = trace;
            // Closing the client from the token callback is what interrupts a blocking Read; a
            // token that is already cancelled runs this at once while client is still null, which
            // CloseSocket tolerates.
            cancel = token.Register(CloseSocket);
        }

        public static byte[] Fixed(string value)
        {
            // A NUL would look the same as the zero padding added below, so it is rejected
            // together with line breaks.
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new InvalidOperationException("Введите логин и пароль.");
            // Exception fallbacks make characters outside code page 1251 throw instead of silently
            // becoming substitutes.
            var encoding = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            byte[] bytes;
            try { bytes = encoding.GetBytes(value); }
            catch (EncoderFallbackException) { throw new InvalidOperationException("Логин и пароль должны содержать однобайтовые символы."); }
            if (bytes.Length > 12) throw new InvalidOperationException("Логин и пароль: не более 12 однобайтовых символов, как в RFBC.");
            // The 13th byte is always left zero. For example, "abc" gives 61 62 63 followed by ten
            // zero bytes.
            var result = new byte[13];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            Array.Clear(bytes, 0, bytes.Length);
            return result;
        }

        public List<RfWorld> Authenticate(string account, string secret, RfConnectionInfo config)
        {
            var accountBytes = Fixed(account);
            var passwordBytes = Fixed(secret);
            try
            {
                token.ThrowIfCancellationRequested();
                client = new TcpClient { NoDelay = true };
                var connect = client.BeginConnect(config.Host, config.Port, null, null);
                // The wait handle gives the connect a hard 10-second limit; the finally block
                // releases the handle even on timeout.
                try { if (!connect.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException("LoginServer не ответил за 10 секунд."); client.EndConnect(connect); }
                finally { connect.AsyncWaitHandle.Close(); }
                token.ThrowIfCancellationRequested();
                stream = client.GetStream(); stream.ReadTimeout = stream.WriteTimeout = 15000;
                Send(3093, new byte[1]);
                var check = ReadUntil(3349); if (check.Length < 3) throw new InvalidDataException("Неверный пакет проверки LoginServer.");
                // key is the 16-bit value plus 3, truncated to a byte. For example, 0x01FE + 3 =
                // 0x0201 gives key 0x01.
                byte mask = check[0]; byte key = (byte)(BitConverter.ToUInt16(check, 1) + 3);
                credentials = new byte[27];
                // + binds tighter than ^, so each byte is (b + 1 + mask) ^ key, truncated. For
                // example, b=65, mask=2, key=5 gives 68 ^ 5 = 65.
                for (int i = 0; i < 13; i++) { credentials[i] = (byte)(accountBytes[i] + 1 + mask ^ key); credentials[13 + i] = (byte)(passwordBytes[i] + 1 + mask ^ key); }
                Send(789, credentials); var login = ReadUntil(1045); if (login.Length < 9) throw new InvalidDataException("Неполный ответ входа.");
                if (login[0] != 0) throw new InvalidOperationException(LoginError(login[0]));
                serial = BitConverter.ToUInt32(login, 1); type = BitConverter.ToUInt32(login, 5);
                // The trailing packet 17173 is read and discarded so it does not stay in the
                // stream ahead of the world reply.
                Send(1301, new byte[4]); var worldList = ReadUntil(1557); ReadUntil(17173);
                return ParseWorlds(worldList);
            }
            finally { Array.Clear(accountBytes, 0, accountBytes.Length); Array.Clear(passwordBytes, 0, passwordBytes.Length); }
        }
        /// <summary>
        /// Expects byte 0 to be zero (success), and reads the entry count from byte 3. Each entry
        /// is two bytes, a length byte, the name, and one trailing byte.
        /// </summary>
        public static List<RfWorld> ParseWorlds(byte[] data)
        {
            if (data.Length < 4 || data[0] != 0) throw new InvalidDataException("Не получен список миров.");
            int count = data[3]; int offset = 3; var worlds = new List<RfWorld>();
            for (int i = 0; i < count; i++)
            {
                if (offset + 3 > data.Length) throw new InvalidDataException("Список миров повреждён.");
                int length = data[offset + 2];
                int next = offset + 3 + length;
                // Requires at least one byte after the name. For example, offset 3 with length 3
                // puts the name at bytes 6–8, and next=9 must be below data.Length; the next entry
                // then starts at 10.
                if (next >= data.Length) throw new InvalidDataException("Имя мира выходит за границы пакета.");
                string raw = Encoding.GetEncoding(1251).GetString(data, offset + 3, length);
                string name = raw.TrimEnd('\0');
                // Blank names get a numbered fallback. Index is the list position, and SelectWorld
                // sends it back as two bytes.
                worlds.Add(new RfWorld { Name = string.IsNullOrWhiteSpace(name) ? "Мир " + i : name, Index = (ushort)i });
                offset = next + 1;
            }
            if (worlds.Count == 0) throw new InvalidOperationException("Нет доступных миров.");
            return worlds;
        }
        public GameStart SelectWorld(RfWorld world, string root, string account, string password, RfConnectionInfo config)
        {
            Send(1813, BitConverter.GetBytes(world.Index));
            var data = ReadUntil(2069);
            if (data.Length < 24) throw new InvalidDataException("Неполные данные мира.");
            if (data[0] != 0) throw new InvalidOperationException("Мир отклонил подключение (код " + data[0] + ").");
            // Reply layout: status at byte 0, IPv4 at bytes 1–4, port at bytes 5–6, four 32-bit
            // values at bytes 7–22, and a flag at byte 23.
            var worldIp = new byte[] { data[1], data[2], data[3], data[4] };
            ushort worldPort = BitConverter.ToUInt16(data, 5);
            if (!string.IsNullOrEmpty(config.WorldHost))
            {
                // A literal address is used as given; otherwise the first IPv4 result from DNS is
                // taken. A literal IPv6 address is rejected on the next line.
                IPAddress ip; if (!IPAddress.TryParse(config.WorldHost, out ip)) { ip = null; foreach (var address in Dns.GetHostAddresses(config.WorldHost)) if (address.AddressFamily == AddressFamily.InterNetwork) { ip = address; break; } }
                if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) throw new IOException("WorldIP должен быть IPv4.");
                worldIp = ip.GetAddressBytes();
            }
            if (config.WorldPort != 0) worldPort = config.WorldPort;
            // Bytes 19–56 and 87–90 stay zero. The account's 13 bytes, including padding, fill
            // bytes 6–18.
            var defaultSet = new byte[93];
            Put32(defaultSet, 0, BitConverter.ToUInt32(worldIp, 0) ^ 3416017722u);
            Put16(defaultSet, 4, (ushort)(worldPort ^ 20406));
            var accountBytes = Fixed(account);
            Buffer.BlockCopy(accountBytes, 0, defaultSet, 6, accountBytes.Length);
            Put32(defaultSet, 57, serial ^ 1852170415u);
            var keys = new[] { 3486458598u, 1539104367u, 2900319962u, 3167558455u };
            // Each of the four server values is XORed with its own fixed key and written at 61,
            // 65, 69 and 73.
            for (int i = 0; i < 4; i++) Put32(defaultSet, 61 + i * 4, BitConverter.ToUInt32(data, 7 + i * 4) ^ keys[i]);
            Put16(defaultSet, 77, 19258); Put32(defaultSet, 79, unchecked((uint)(data[23] != 0 ? -929294278 : -761518021) ^ serial)); Put32(defaultSet, 83, unchecked((uint)(type == 1 || type == 6 || type == 7 ? -929294277 : -929294278))); Put32(defaultSet, 87, 0); Put16(defaultSet, 91, (ushort)(Nation(config.Nation) ^ 13015));
            return new GameStart { Root = Path.GetFullPath(root), Host = new IPAddress(worldIp).ToString(), Port = worldPort, Account = account, Password = password, DefaultSet = defaultSet };
        }
        static void Put32(byte[] data, int offset, uint value) { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4); }
        static void Put16(byte[] data, int offset, ushort value) { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 2); }
        /// <summary>
        /// A null value counts as "RU"; it and any unlisted code both map to 7.
        /// </summary>
        static ushort Nation(string value) { switch ((value ?? "RU").ToUpperInvariant()) { case "KR": return 0; case "BR": return 1; case "CH": return 2; case "EU": return 3; case "ID": return 4; case "JP": return 5; case "PH": return 6; case "TW": return 8; case "US": return 9; case "TH": return 10; default: return 7; } }
        void Send(ushort id, byte[] payload) {
            token.ThrowIfCancellationRequested();
            // The length field counts the header. For example, Send(3093, new byte[1]) writes a
            // 5-byte packet: length 5, id 3093, then one zero byte.
            var packet = new byte[payload.Length + 4];
            Put16(packet, 0, (ushort)packet.Length);
            Put16(packet, 2, id);
            Buffer.BlockCopy(payload, 0, packet, 4, payload.Length);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            Trace("SEND", id, packet.Length);
        }
        byte[] ReadUntil(ushort expected)
        {
            // Gives up after 100 non-matching packets, so an endlessly chatty server cannot keep
            // the loop running forever.
            for (int i = 0; i < 100; i++)
            {
                token.ThrowIfCancellationRequested();
                var h = Read(4); int length = BitConverter.ToUInt16(h, 0); ushort id = BitConverter.ToUInt16(h, 2);
                // The length is checked before the body is read, so a bad header cannot cause a
                // negative or huge allocation.
                if (length < 4 || length > 10000) throw new InvalidDataException("Неверная длина пакета.");
                var body = Read(length - 4);
                Trace("RECV", id, length);
                // A 2581 packet with status 0 asks for a fresh credential send; this only works
                // once Authenticate has set credentials. Packets with any other id are dropped.
                if (id == 2581 && body.Length > 0 && body[0] == 0 && credentials != null) Send(789, credentials);
                else if (id == expected) return body;
            }
            throw new InvalidDataException("Не получен ожидаемый ответ LoginServer.");
        }
        byte[] Read(int length)
        {
            var data = new byte[length]; int offset = 0;
            // A zero-byte read means the peer closed the connection; without this check the loop
            // would never end.
            while (offset < length) { token.ThrowIfCancellationRequested(); int r = stream.Read(data, offset, length - offset); if (r == 0) throw new EndOfStreamException("LoginServer закрыл соединение."); offset += r; }
            return data;
        }
        void Trace(string direction, ushort id, int length)
        {
            // Exceptions from the callback are swallowed so logging can never break the exchange.
            // Output looks like "SEND 0x0C15 len=5".
            try { if (log != null) log(direction + " 0x" + id.ToString("X4") + " len=" + length); } catch { }
        }
        static string LoginError(byte code) { switch (code) { case 5: return "Аккаунт уже подключён."; case 6: case 7: return "Неверный логин или пароль."; case 24: return "Ошибка базы аккаунтов."; case 28: return "Аккаунт не подходит для сервера."; case 42: return "Аккаунт не авторизован."; case 48: return "LoginServer закрыт."; default: return "LoginServer отклонил вход (код " + code + ")."; } }
        void CloseSocket() { try { if (client != null) client.Close(); } catch { } }

        /// <summary>Closes the login socket and removes the cancellation callback.</summary>
        public void Dispose()
        {
            // The callback is removed before the socket is closed, so a later cancellation no
            // longer runs CloseSocket.
            cancel.Dispose();
            CloseSocket();
            // Wipes the masked credentials now that no more resends can happen.
            if (credentials != null) Array.Clear(credentials, 0, credentials.Length);
        }
    }
    /// <summary>
    /// Carries the launch details: the full root path, the world host as dotted IPv4 text, the
    /// port, the account and password as entered, and the 93-byte DefaultSet.
    /// </summary>
    public sealed class GameStart { public string Root, Host, Account, Password, ExpectedClientHash, Rights; public ushort Port; public byte[] DefaultSet; }
}
