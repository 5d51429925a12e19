/*
 * Starts the game client through a second, elevated copy of this executable and talks to it over a
 * private named pipe. Start creates a pipe that only the current user can use and launches the
 * helper with "--game-helper", the pipe name and its own process id. It checks that the connected
 * client is that helper, then sends the request encrypted with DPAPI and waits for "OK" or an
 * error text. Helper, which runs in the second process, checks its peer, decrypts the request,
 * starts the client through Launch, replies, and then watches the game until it exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelteMex
{
    public static class GameRunner
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint id);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint id);

        /// <summary>
        /// The result is true only when the current token is in the Administrators role.
        /// </summary>
        private static bool Elevated()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static string Executable
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// This is a self-test that returns false unless elevated. It sends a fixture request that
        /// the helper is expected to refuse. Success means the helper's generic failure text came
        /// back, which Start rethrows as an IOException carrying that message. Any other outcome,
        /// including a launch that succeeds, throws.
        /// </summary>
        public static bool TestPipe()
        {
            if (!Elevated()) return false;
            try
            {
                Start(new GameStart
                {
                    Root = Path.GetTempPath(),
                    Account = "Fixture",
                    Password = "Fixture9",
                    DefaultSet = new byte[0]
                }, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (IOException error)
            {
                if (error.Message == "Не удалось подготовить или запустить RF_Online.bin.") return true;
                throw;
            }
            throw new IOException("Помощник принял некорректный тестовый запрос.");
        }

        public static Task Start(GameStart request, CancellationToken token)
        {
            // Wraps a ready request so both overloads share one pipeline.
            return Start(() => Task.FromResult(request), token);
        }

        /// <summary>
        /// prepare runs only after the helper has connected and its process id has matched, so
        /// nothing is serialized for an unverified peer.
        /// </summary>
        public static async Task Start(Func<Task<GameStart>> prepare, CancellationToken token)
        {
            // The name is the build name, a dash and 32 hex digits. Helper checks exactly this
            // shape, so changing the format here breaks its length check.
            string name = BuildFlavor.Name + "-" + Guid.NewGuid().ToString("N");
            PipeSecurity rules = new PipeSecurity();
            // Protection is turned on and inherited rules are dropped, so the only access rule is
            // full control for the current user.
            rules.SetAccessRuleProtection(true, false);
            rules.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            using (NamedPipeServerStream server = new NamedPipeServerStream(name,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, rules))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Executable);
                startInfo.Arguments = "--game-helper " + name + " "
                    + Process.GetCurrentProcess().Id;
                startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // UseShellExecute must be true for Verb to apply. "runas" raises the UAC prompt
                // when this process is not already elevated.
                if (!Elevated()) startInfo.Verb = "runas";
                using (Process helper = Process.Start(startInfo))
                {
                    if (helper == null)
                        throw new IOException("Не удалось открыть помощник запуска.");
                    Task connected = server.WaitForConnectionAsync(token);
                    // The 45 seconds cover UAC consent and helper start-up. Because the delay
                    // shares the token, cancellation ends in OperationCanceledException instead of
                    // the timeout message.
                    Task first = await Task.WhenAny(connected,
                        Task.Delay(TimeSpan.FromSeconds(45), token));
                    if (first != connected)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new IOException("Помощник запуска не подключился за 45 секунд.");
                    }
                    await connected;
                    uint id;
                    // The pipe client's process id must equal the helper started above. Another
                    // process of the same user that took the single pipe instance is rejected.
                    if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out id)
                        || (int)id != helper.Id)
                    {
                        throw new IOException("Не удалось проверить помощник запуска.");
                    }
                    GameStart request = await prepare();
                    byte[] data;
                    token.ThrowIfCancellationRequested();
                    byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer()
                        .Serialize(request));
                    // The plaintext JSON is zeroed even if Protect throws. Helper reverses the
                    // encryption with the same CurrentUser scope.
                    try { data = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser); }
                    finally { Array.Clear(json, 0, json.Length); }
                    // Cancelling disposes the pipe, which makes a pending write or ReadString fail
                    // instead of hanging.
                    using (token.Register(server.Dispose))
                    {
                        BinaryWriter writer = new BinaryWriter(server, Encoding.UTF8, true);
                        // The frame is a 4-byte length followed by the blob. Helper rejects
                        // lengths outside 1 to 65536.
                        writer.Write(data.Length);
                        writer.Write(data);
                        writer.Flush();
                        Array.Clear(data, 0, data.Length);
                        // ReadString blocks, so it runs on the thread pool where it can race the
                        // 20-second timeout.
                        Task<string> read = Task.Run(delegate
                        {
                            return new BinaryReader(server, Encoding.UTF8, true).ReadString();
                        });
                        Task firstReply = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(20), token));
                        if (firstReply != read)
                        {
                            token.ThrowIfCancellationRequested();
                            throw new IOException("Нет подтверждения запуска игры.");
                        }
                        string result = await read;
                        // Any reply other than "OK" is the helper's error text, rethrown as the
                        // exception message.
                        if (result != "OK") throw new IOException(result);
                    }
                }
            }
        }

        /// <summary>
        /// Exit codes are: 0 when the game ran and exited, 1 for an unexpected exception, 2 for bad
        /// arguments, 3 when the pipe server is not the given parent, 4 when the parent runs
        /// another executable, 5 or 6 for a bad frame, 7 when Windows refused to start the client,
        /// and 8 for any other launch failure.
        /// </summary>
        public static int Helper(string name, string parent)
        {
            try
            {
                int owner;
                // For example, "TelteMex-" plus a 32-character Guid gives 8 + 1 + 32 = 41
                // characters.
                if (!int.TryParse(parent, out owner) || !name.StartsWith(
                        BuildFlavor.Name + "-", StringComparison.Ordinal) || name.Length != BuildFlavor.Name.Length + 1 + 32) return 2;
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name,
                    PipeDirection.InOut, PipeOptions.None))
                {
                    // The connect waits up to 15 seconds; a timeout throws, and Helper returns 1.
                    pipe.Connect(15000);
                    uint actual;
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actual)
                        || (int)actual != owner)
                    {
                        return 3;
                    }
                    // The parent's main module path must equal this executable's path, compared
                    // without regard to case.
                    using (Process launcher = Process.GetProcessById(owner))
                    {
                        if (!launcher.MainModule.FileName.Equals(Executable,
                            StringComparison.OrdinalIgnoreCase)) return 4;
                    }
                    BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true);
                    int length = reader.ReadInt32();
                    if (length <= 0 || length > 65536) return 5;
                    // ReadBytes returns fewer bytes if the stream ends early, hence the count
                    // check.
                    byte[] data = reader.ReadBytes(length);
                    if (data.Length != length) return 6;
                    byte[] json = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                    GameStart request;
                    try
                    {
                        request = new JavaScriptSerializer().Deserialize<GameStart>(
                            Encoding.UTF8.GetString(json));
                    }
                    finally { Array.Clear(json, 0, json.Length); Array.Clear(data, 0, data.Length); }
                    Process game = null;
                    BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true);
                    try
                    {
                        // GameSessions.Start receives a factory; "OK" is written only after it
                        // returns.
                        game = GameSessions.Start(request, () => Launch(request));
                        writer.Write("OK");
                        writer.Flush();
                    }
                    catch (Win32Exception error)
                    {
                        // Native error 1223 is reported as a launch cancelled in the UAC prompt.
                        writer.Write(error.NativeErrorCode == 1223
                            ? "Запуск отменён в окне UAC."
                            : "Windows не смогла запустить игру (код " + error.NativeErrorCode + ").");
                        writer.Flush();
                        return 7;
                    }
                    catch (IOException error)
                    {
                        writer.Write(error.Message);
                        writer.Flush();
                        return 8;
                    }
                    catch
                    {
                        writer.Write("Не удалось подготовить или запустить RF_Online.bin.");
                        writer.Flush();
                        return 8;
                    }
                    finally
                    {
                        // Whatever the outcome, the password reference is dropped and DefaultSet
                        // is zeroed. Root stays, because the code below still needs it.
                        if (request != null)
                        {
                            request.Password = null;
                            if (request.DefaultSet != null)
                                Array.Clear(request.DefaultSet, 0, request.DefaultSet.Length);
                        }
                    }
                    // The launcher already has its reply, so the pipe is closed before the
                    // possibly long wait on the game.
                    pipe.Dispose();
                    using (game)
                    {
                        bool borderless = false;
                        try
                        {
                            // Any failure to read the options leaves borderless off.
                            GameOptions options = new GameOptions(request.Root);
                            borderless = options.Get("RenderState", "bBorderless", "FALSE")
                                .Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                        }
                        catch { }
                        try
                        {
                            // The loop polls every 1.5 seconds. While borderless, it reapplies the
                            // style on each tick, which Apply skips cheaply when nothing has
                            // changed. The session is removed even if waiting throws.
                            while (!game.WaitForExit(1500))
                            {
                                if (borderless) Borderless.Apply(game.Id);
                            }
                        }
                        finally
                        {
                            GameSessions.Remove(game.Id);
                        }
                    }
                }
                return 0;
            }
            catch { return 1; }
        }

        private static Process Launch(GameStart request)
        {
            // The checks require DefaultSet to be exactly 93 bytes and the port to be nonzero. The
            // host must parse as an IP literal, so host names are rejected.
            if (request == null || request.DefaultSet == null
                || request.DefaultSet.Length != 93 || request.Port == 0)
                throw new InvalidDataException();
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(request.Host, out address))
                throw new InvalidDataException();
            RfSession.Fixed(request.Account);
            RfSession.Fixed(request.Password);
            string root = Path.GetFullPath(request.Root);
            string client = UpdateEngine.Target(root, "RF_Online.bin");
            if (!File.Exists(client)) throw new FileNotFoundException();
            // A null expected hash skips the check; otherwise the client file must hash to that
            // value.
            if (request.ExpectedClientHash != null
                && UpdateEngine.Hash(client, CancellationToken.None) != request.ExpectedClientHash)
                throw new IOException("RF_Online.bin изменён. Выполните обновление клиента.");

            string directory = UpdateEngine.Target(root, "System");
            string final = UpdateEngine.Target(root, "System/DefaultSet.tmp");
            Directory.CreateDirectory(directory);
            // The bytes go to a side file that is then swapped in. File.Replace keeps the previous
            // content in the ".teltemex-old" file, and the first time a plain Move is used. The
            // finally removes the side file if the swap did not consume it.
            string next = final + ".teltemex-new", backup = final + ".teltemex-old";
            UpdateEngine.NoLinks(next);
            UpdateEngine.NoLinks(backup);
            try
            {
                File.WriteAllBytes(next, request.DefaultSet);
                if (File.Exists(final)) File.Replace(next, final, backup, true);
                else File.Move(next, final);
            }
            finally { if (File.Exists(next)) File.Delete(next); }

            // UseShellExecute must be false so the environment variable below reaches the client.
            // The argument order is host, port, account and password.
            ProcessStartInfo info = new ProcessStartInfo(client)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                Arguments = Quote(request.Host) + " " + request.Port + " "
                    + Quote(request.Account) + " " + Quote(request.Password)
            };
            info.EnvironmentVariables["__COMPAT_LAYER"] = "HIGHDPIAWARE";
            Process process = Process.Start(info);
            if (process == null) throw new IOException();
            return process;
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parsing rules, where backslashes are
        /// literal unless they precede a quote. Before an embedded quote, n backslashes become
        /// 2n+1, so a\"b becomes "a\\\"b". Trailing backslashes are doubled because the closing
        /// quote follows, so C:\dir\ becomes "C:\dir\\". A null value gives "".
        /// </summary>
        public static string Quote(string value)
        {
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"')
                {
                    result.Append('\\', slashes * 2 + 1).Append(c);
                    slashes = 0;
                }
                else
                {
                    result.Append('\\', slashes).Append(c);
                    slashes = 0;
                }
            }
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
