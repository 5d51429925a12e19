/*
 * Replaces the running launcher executable with a newer build through a helper process. Stage
 * downloads the new exe into a fresh GUID folder under the state folder, verifies it, writes a
 * DPAPI-encrypted job, and copies the current exe there as updater-host.exe. StartHelper runs that
 * copy and waits for a "ready" marker. Apply runs in the helper: it waits for the parent launcher
 * to exit, swaps the payload in, and starts the new exe, which calls ConsumeResume to write a
 * "resumed" marker. Apply rolls the swap back when the new build fails to start. ReadJob is shared
 * by both sides and rejects jobs that are oversized, malformed, misplaced or expired.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelteMex {
    public static class LauncherUpdater {
        public static string Executable {
            // Inside the helper this is updater-host.exe, and Apply checks for exactly that.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        private static string Target(LauncherUpdateJob job) {
            return Path.Combine(job.Root, "TelteMex.exe");
        }

        private static bool Same(string a, string b) {
            // Compares full paths case-insensitively and ignores trailing backslashes, so C:\A\
            // equals c:\a.
            return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        private static string JobDirectory(string root) {
            return Path.Combine(root, BuildFlavor.StateFolder, "self-update");
        }

        public static bool Needed(ClientManifest manifest) {
            UpdateFile file;
            // Returns false when the manifest has no TelteMex.exe entry. The size is compared
            // before the hash is computed.
            return manifest.Launchers.TryGetValue("TelteMex.exe", out file) &&
                (new FileInfo(Executable).Length != file.Size || UpdateEngine.Hash(Executable, CancellationToken.None) != file.Hash);
        }

        // Загружаем во временную папку, проверяем размер, SHA-256 и EXE.
        public static async Task<string> Stage(Uri manifest, UpdateFile release, string account, string encryptedSecret, ushort world, CancellationToken token) {
            // The ordinal comparison accepts only that exact name, and release.Path is also the
            // relative part of the download URL.
            if (release.Path != "TelteMex.exe") throw new IOException("Неверный тип лаунчера.");
            string root = Path.GetDirectoryName(Executable);
            // Each stage gets a new 32-hex-digit folder, the "N" format that ReadJob requires
            // later.
            string work = Path.Combine(JobDirectory(root), Guid.NewGuid().ToString("N"));
            UpdateEngine.NoLinks(work);
            Directory.CreateDirectory(work);
            string payload = Path.Combine(work, "payload.exe");
            LauncherUpdateJob job = new LauncherUpdateJob();
            job.Root = root;
            // Apply swaps only while the target still has this hash, so a launcher changed in the
            // meantime is never overwritten.
            job.OldHash = UpdateEngine.Hash(Executable, token);
            job.NewHash = release.Hash;
            job.Size = release.Size;
            job.Account = account;
            job.Secret = encryptedSecret;
            job.World = world;
            // Apply proceeds only when its pid argument equals this value.
            job.Parent = Process.GetCurrentProcess().Id;
            // UTC ticks: ReadJob rejects a job older than 15 minutes or dated in the future.
            job.Created = DateTime.UtcNow.Ticks;
            await Task.Run(delegate() {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(new Uri(manifest, Uri.EscapeDataString(release.Path)));
                // With redirects disabled, a redirect status reaches the check below and fails as
                // a non-200 response.
                web.Timeout = 20000; web.ReadWriteTimeout = 20000; web.AllowAutoRedirect = false;
                web.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // Aborting on cancellation unblocks a pending GetResponse or Read.
                using (token.Register(delegate() { web.Abort(); }))
                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Ошибка загрузки лаунчера: HTTP " + (int)response.StatusCode);
                    using (Stream net = response.GetResponseStream())
                    using (FileStream file = File.Create(payload)) {
                        byte[] buffer = new byte[65536]; long done = 0; int n;
                        while ((n = net.Read(buffer, 0, buffer.Length)) > 0) {
                            token.ThrowIfCancellationRequested();
                            done += n;
                            // The download stops as soon as it exceeds the declared size. A short
                            // file is caught by Verify's length check.
                            if (done > release.Size) throw new IOException("Лишние данные лаунчера.");
                            file.Write(buffer, 0, n);
                        }
                    }
                }
                Verify(payload, job.Size, job.NewHash, token);
            }, token);
            token.ThrowIfCancellationRequested();
            // Encrypted with DPAPI in CurrentUser scope, so only the same Windows user can read it
            // back in ReadJob. The plaintext buffer is cleared even when the write fails.
            byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(job));
            string jobFile = Path.Combine(work, "job.bin");
            try { File.WriteAllBytes(jobFile, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(plain, 0, plain.Length); }
            // The helper runs from this copy, so TelteMex.exe is not the helper's own image when
            // Apply replaces it.
            File.Copy(Executable, Path.Combine(work, "updater-host.exe"));
            return jobFile;
        }

        public static void Verify(string path, long length, string hash, CancellationToken token) {
            UpdateEngine.NoLinks(path);
            if (!File.Exists(path) || new FileInfo(path).Length != length ||
                UpdateEngine.Hash(path, token) != hash) throw new IOException("SHA-256 или размер лаунчера не совпадает.");
            using (FileStream file = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(file)) {
                // The checks after size and hash walk the PE headers: the MZ signature, the header
                // offset stored at byte 60, the PE signature with the x64 machine type, and the
                // characteristics and optional-header magic.
                if (length < 256 || reader.ReadUInt16() != 0x5A4D) throw new IOException("Загруженный файл не является EXE.");
                file.Position = 60; int peOffset = reader.ReadInt32();
                // The upper bound keeps every read below inside the file: the magic at peOffset+24
                // ends at peOffset+26.
                if (peOffset < 64 || peOffset > length - 26) throw new IOException("Неверный заголовок EXE.");
                file.Position = peOffset; if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new IOException("Нужен Windows x64 Launcher, а не 16/32-битная программа.");
                file.Position = peOffset + 22; ushort characteristics = reader.ReadUInt16();
                // Requires the executable-image flag set, the DLL flag clear, and PE32+ (0x20B) as
                // the optional-header magic.
                if ((characteristics & 0x0002) == 0 || (characteristics & 0x2000) != 0 || reader.ReadUInt16() != 0x20B) throw new IOException("Неверный формат Launcher EXE.");
            }
            // A file without .NET metadata makes GetAssemblyName throw, and a .NET assembly with
            // another name is rejected.
            if (AssemblyName.GetAssemblyName(path).Name != "TelteMex") throw new IOException("Загружено другое приложение вместо Launcher.");
        }

        public static async Task StartHelper(string job, CancellationToken token) {
            string root = Path.GetDirectoryName(job);
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(root, "updater-host.exe"));
            // The helper receives the job path and this process id. Apply compares that id with
            // job.Parent.
            si.Arguments = "--launcher-update-helper " + GameRunner.Quote(job) + " " + Process.GetCurrentProcess().Id;
            si.UseShellExecute = false; si.CreateNoWindow = true; si.WorkingDirectory = root;
            Process helper = Process.Start(si);
            if (helper == null) throw new IOException("Не удалось запустить помощник обновления.");
            using (helper)
            for (int i = 0; i < 100; i++) {
                token.ThrowIfCancellationRequested();
                if (File.Exists(Path.Combine(root, "ready"))) return;
                if (helper.HasExited) throw new IOException("Помощник отклонил обновление.");
                await Task.Delay(100, token);
            }
            throw new IOException("Помощник обновления не готов. Лаунчер не закрыт.");
        }

        /// <summary>
        /// Returns 0 once the new build reports "resumed" and 1 after any exception, with a
        /// rollback attempt. 2 means a bad pid argument, 3 a pid mismatch or a helper not running
        /// as updater-host.exe, 4 or 7 a target hash change before or after the wait, 5 a parent
        /// not running the target, 6 a parent still alive after 45 s, and 8 a new build still
        /// running with no marker.
        /// </summary>
        public static int Apply(string path, string parent) {
            string root = Path.GetDirectoryName(path);
            LauncherUpdateJob job = null;
            bool swapped = false;
            try {
                int pid;
                if (!int.TryParse(parent, out pid)) return 2;
                job = ReadJob(path);
                if (pid != job.Parent || !Same(Executable, Path.Combine(root, "updater-host.exe"))) return 3;
                string target = Target(job), payload = Path.Combine(root, "payload.exe"), previous = Path.Combine(root, "previous.exe");
                Verify(payload, job.Size, job.NewHash, CancellationToken.None);
                if (UpdateEngine.Hash(target, CancellationToken.None) != job.OldHash) return 4;
                using (Process p = Process.GetProcessById(pid)) {
                    if (!Same(p.MainModule.FileName, target)) return 5;
                    // "ready" is written only after the checks above, so the launcher learns of a
                    // refusal by seeing the helper exit.
                    File.WriteAllText(Path.Combine(root, "ready"), "ready");
                    if (!p.WaitForExit(45000)) return 6;
                }
                // Both files are checked again because either could have changed during the wait.
                Verify(payload, job.Size, job.NewHash, CancellationToken.None);
                if (UpdateEngine.Hash(target, CancellationToken.None) != job.OldHash) return 7;
                UpdateEngine.NoLinks(previous);
                // The old exe is kept as previous.exe. swapped is set only after the replace
                // succeeds, so rollback runs only once the target holds the new build.
                File.Replace(payload, target, previous, true);
                swapped = true;
                using (Process child = Process.Start(new ProcessStartInfo(target) { Arguments = "--resume-launcher-update " + GameRunner.Quote(path), UseShellExecute = false, WorkingDirectory = job.Root })) {
                    if (child == null) throw new IOException("Новая версия не запущена.");
                    // Polls up to 150 times at 100 ms, about 15 seconds. If the child exits early
                    // the loop breaks to the throw below, which triggers rollback; a child still
                    // running without a marker gets code 8 and no rollback.
                    for (int i = 0; i < 150; i++) {
                        if (File.Exists(Path.Combine(root, "resumed"))) return 0;
                        if (child.HasExited) break;
                        Thread.Sleep(100);
                    }
                    if (!child.HasExited) return 8;
                }
                throw new IOException("Новая версия завершилась до готовности.");
            } catch {
                if (job != null && swapped) {
                    try {
                        string backup = Path.Combine(root, "previous.exe");
                        // Restores only when the target still has the new hash. The failed build
                        // is kept as failed.exe, the old launcher is restarted, and errors during
                        // rollback are swallowed.
                        if (File.Exists(backup) && UpdateEngine.Hash(Target(job), CancellationToken.None) == job.NewHash) {
                            File.Replace(backup, Target(job), Path.Combine(root, "failed.exe"), true);
                            Process.Start(new ProcessStartInfo(Target(job)) { UseShellExecute = false, WorkingDirectory = job.Root });
                        }
                    } catch {}
                }
                return 1;
            }
        }

        public static LauncherUpdateJob ConsumeResume(string path) {
            LauncherUpdateJob job = ReadJob(path);
            // Runs in the new launcher, which must be running from the job's target path and must
            // pass Verify on itself.
            if (!Same(Executable, Target(job))) throw new IOException("Путь новой версии не совпадает.");
            Verify(Executable, job.Size, job.NewHash, CancellationToken.None);
            string ready = Path.Combine(Path.GetDirectoryName(path), "resumed");
            UpdateEngine.NoLinks(ready);
            // CreateNew throws if "resumed" already exists, and the job file is deleted
            // afterwards, so a job resumes at most once.
            using (FileStream made = new FileStream(ready, FileMode.CreateNew, FileAccess.Write)) made.WriteByte(1);
            File.Delete(path);
            return job;
        }

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static LauncherUpdateJob ReadJob(string path) {
            UpdateEngine.NoLinks(path);
            // The size cap is applied before reading. Unprotect throws for another user's or
            // altered data.
            if (new FileInfo(path).Length > 65536) throw new IOException("Задание обновления слишком большое.");
            byte[] encrypted = File.ReadAllBytes(path);
            byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            LauncherUpdateJob job;
            try { job = json.Deserialize<LauncherUpdateJob>(Encoding.UTF8.GetString(plain)); }
            finally { Array.Clear(plain, 0, plain.Length); }
            // Both hashes must be 64 characters, the length of a hex SHA-256, and the size must
            // lie between 1 KiB and 64 MiB.
            if (job == null || String.IsNullOrEmpty(job.Root) || String.IsNullOrEmpty(job.NewHash) ||
                job.NewHash.Length != 64 || job.OldHash == null || job.OldHash.Length != 64 ||
                job.Size < 1024 || job.Size > 64L * 1024 * 1024) throw new IOException("Неверное задание обновления.");
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Guid id;
            // The job must be named job.bin inside a GUID folder directly under the root's
            // self-update folder, and the root cannot be a drive root. With root C:\Games\T, the
            // path must look like C:\Games\T\<StateFolder>\self-update\<32 hex>\job.bin.
            if (!Same(Path.GetDirectoryName(dir), JobDirectory(job.Root)) || !Guid.TryParseExact(Path.GetFileName(dir), "N", out id) ||
                Path.GetFileName(path) != "job.bin" || Same(job.Root, Path.GetPathRoot(job.Root))) throw new IOException("Небезопасный путь задания.");
            if (job.Created > DateTime.UtcNow.Ticks || DateTime.UtcNow.Ticks - job.Created > TimeSpan.FromMinutes(15).Ticks)
                throw new IOException("Задание обновления истекло.");
            UpdateEngine.NoLinks(job.Root);
            UpdateEngine.NoLinks(Target(job));
            return job;
        }
    }
}
