/*
 * Installs a full game client from a zip archive into the game folder and keeps a journal file in
 * the state folder while the install is in progress. Needed and Pending decide whether an install
 * is required, and Space checks free disk space against the archive's declared sizes. Install
 * checks the archive against the manifest, validates every entry in a first pass, and writes files
 * only in a second pass. Complete then removes the backups, the journal and the cached archive.
 * Install writes the journal before unpacking the first file and only Complete deletes it, so an
 * interrupted install leaves Pending true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace TelteMex {
    public static class BootstrapInstaller {

        public static string Journal(string root, string state) {
            // The name embeds UpdateEngine.Identity(root). Install writes the archive hash and the
            // full root path into this file.
            return Path.Combine(state, "bootstrap-" + UpdateEngine.Identity(root) + ".txt");
        }

        public static bool Pending(string root, string state) {
            return File.Exists(Journal(root, state));
        }

        public static bool Needed(string root, string state) {
            // A pending journal always forces an install. Otherwise an install is needed only when
            // both RF_Online.bin and DataTable/item.edf are missing, so either file alone counts
            // as an installed client.
            return Pending(root, state) || (!File.Exists(Path.Combine(root, "RF_Online.bin")) &&
                !File.Exists(Path.Combine(root, "DataTable", "item.edf")));
        }

        /// <summary>
        /// Each file lands as a .teltemex-new copy and the replaced one stays as .teltemex-old,
        /// hence twice the unpacked size. Example: 4 GiB unpacked from a 1 GiB archive needs 8 GiB
        /// + 64 MiB on the game drive and 1 GiB + 64 MiB on the state drive. If both share a drive,
        /// it needs 9 GiB + 128 MiB there. The checked sums throw on overflow.
        /// </summary>
        public static void Space(string root, string state, ClientArchive archive) {
            long payload = checked(archive.Unpacked * 2 + 64L * 1024 * 1024), temp = checked(archive.File.Size + 64L * 1024 * 1024);
            DriveInfo game = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
            // Path roots are compared case-insensitively. On a shared drive the archive space is
            // folded into the game-drive figure, and the state-drive check below still uses temp
            // alone.
            if (Path.GetPathRoot(Path.GetFullPath(root)).Equals(Path.GetPathRoot(Path.GetFullPath(state)), StringComparison.OrdinalIgnoreCase)) payload = checked(payload + temp);
            if (game.AvailableFreeSpace < payload ||
                new DriveInfo(Path.GetPathRoot(Path.GetFullPath(state))).AvailableFreeSpace < temp)
                throw new IOException("Недостаточно места для архива и распакованного клиента.");
        }

        public static void Install(string root, string state, string archive, ClientManifest manifest,
            Action<UpdateProgress> report, CancellationToken token, Func<bool> running = null,
            bool embeddedConnection = false) {
            // Callers can supply their own game check. This one runs before starting, before each
            // entry is written, and again before each file is swapped in.
            Func<bool> game = running ?? new Func<bool>(UpdateEngine.GameRunning);
            if (game()) throw new IOException("Закройте игру перед распаковкой.");
            // The root is made absolute before the link checks, so Target and the protected-path
            // test below work on the full path.
            root = Path.GetFullPath(root);
            UpdateEngine.NoLinks(root); UpdateEngine.NoLinks(state); UpdateEngine.NoLinks(archive);
            if (manifest.Archive == null) throw new IOException("Нет метаданных архива.");
            // The size is compared first, so a file of the wrong length fails without being
            // hashed.
            if (new FileInfo(archive).Length != manifest.Archive.File.Size ||
                UpdateEngine.Hash(archive, token) != manifest.Archive.File.Hash) throw new IOException("Архив не прошёл проверку SHA-256.");
            // Only paths listed in manifest.Files may be unpacked. The set is case-insensitive,
            // like the seen set below.
            HashSet<string> logical = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            using (FileStream stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
                // The first pass validates the whole archive before the journal exists or any byte
                // is written. A throw here leaves the game folder untouched.
                if (zip.Entries.Count > 100000) throw new IOException("Слишком много записей в архиве.");
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (ZipArchiveEntry e in zip.Entries) {
                    token.ThrowIfCancellationRequested();
                    string raw = e.FullName;
                    // Directory entries are only run through SafePath and are never created.
                    // Folders come from the file paths in the second pass.
                    if (raw.EndsWith("/", StringComparison.Ordinal)) { ClientManifest.SafePath(raw.TrimEnd('/')); continue; }
                    string path = ClientManifest.SafePath(raw);
                    string destination = UpdateEngine.Target(root, path);
                    // The first path segment is checked against the launcher's own folders and
                    // executables, so the archive cannot overwrite them.
                    string top = path.Split('/')[0];
                    if (new[] { "state", "state-dev", "assets", "TelteMex.exe", "TelteMex_dev.exe", "TelteMexManifest.exe" }.Contains(top, StringComparer.OrdinalIgnoreCase))
                        throw new IOException("Служебный файл лаунчера в архиве: " + path);
                    // Rejects duplicate paths, paths missing from the manifest, and paths that
                    // LauncherPathProtected flags. It also rejects entries whose Unix mode, stored
                    // in the high 16 bits of ExternalAttributes, has the symbolic-link file type
                    // 0xA000.
                    if (!seen.Add(path) || !logical.Contains(path) ||
                        UpdateEngine.LauncherPathProtected(root, destination, AppDomain.CurrentDomain.BaseDirectory, state) ||
                        ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("Запрещённый или повторный путь в архиве: " + path);
                    // The total uses each entry's declared length, and the checked add throws on
                    // overflow. With a manifest figure of 4 GiB, entries summing to 4 GiB plus 1
                    // byte fail inside the loop. A total that stays short fails at the
                    // exact-equality check after the loop.
                    total = checked(total + e.Length);
                    if (total > manifest.Archive.Unpacked) throw new IOException("Архив превышает заявленный объём.");
                }
                if (total != manifest.Archive.Unpacked) throw new IOException("Объём распаковки не совпадает с манифестом.");
                Directory.CreateDirectory(root); Directory.CreateDirectory(state);
                string journal = Journal(root, state);
                // The journal is written only after validation succeeds and before the first file
                // changes.
                UpdateEngine.NoLinks(journal); File.WriteAllText(journal, manifest.Archive.File.Hash + "\n" + root);
                // checkedFiles also counts skipped entries, and Count is seen.Count from the first
                // pass, so Checked reaches Count when unpacking finishes.
                long doneBytes = 0; int checkedFiles = 0; byte[] buffer = new byte[128 * 1024];
                foreach (ZipArchiveEntry e in zip.Entries) {
                    if (e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    token.ThrowIfCancellationRequested(); if (game()) throw new IOException("Игра запущена во время распаковки.");
                    string path = ClientManifest.SafePath(e.FullName), destination = UpdateEngine.Target(root, path);
                    // A skipped connection file or an existing R3Engine.ini is left as it is. It
                    // still adds its length to doneBytes, so Done reaches Total.
                    if (embeddedConnection && UpdateEngine.IsLauncherConnectionFile(path)) {
                        doneBytes += e.Length; checkedFiles++;
                        if (report != null) report(new UpdateProgress { Phase = "Распаковка клиента", File = path, Done = doneBytes, Total = total, Checked = checkedFiles, Count = seen.Count });
                        continue;
                    }
                    if (path.Equals("R3Engine.ini", StringComparison.OrdinalIgnoreCase) && File.Exists(destination)) {
                        doneBytes += e.Length; checkedFiles++;
                        if (report != null) report(new UpdateProgress { Phase = "Распаковка клиента", File = path, Done = doneBytes, Total = total, Checked = checkedFiles, Count = seen.Count });
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Written to .teltemex-new first, so a half-written file never replaces the
                    // destination.
                    string temp = destination + ".teltemex-new", old = destination + ".teltemex-old";
                    // The .teltemex-old name receives the previous file during the replace below.
                    // Complete deletes it afterwards.
                    UpdateEngine.NoLinks(temp); UpdateEngine.NoLinks(old);
                    using (Stream input = e.Open())
                    using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        long copied = 0; int count;
                        // Counts the bytes actually decompressed and throws as soon as they exceed
                        // the declared length. A shorter stream throws after the loop, so every
                        // written file matches its declared size.
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                            token.ThrowIfCancellationRequested(); copied += count; if (copied > e.Length) throw new IOException("Размер записи ZIP превышен.");
                            output.Write(buffer, 0, count);
                        }
                        if (copied != e.Length) throw new IOException("Запись ZIP оборвана.");
                    }
                    token.ThrowIfCancellationRequested(); if (game()) throw new IOException("Игра запущена во время распаковки.");
                    // File.Replace swaps the new copy in and keeps the previous file as
                    // .teltemex-old, with metadata errors ignored. A file that did not exist
                    // before is simply moved into place.
                    if (File.Exists(destination)) File.Replace(temp, destination, old, true); else File.Move(temp, destination);
                    doneBytes += e.Length; checkedFiles++;
                    if (report != null) report(new UpdateProgress { Phase = "Распаковка клиента", File = path, Done = doneBytes, Total = total, Checked = checkedFiles, Count = seen.Count });
                }
            }
        }

        public static void Complete(string root, string state, string archive, IEnumerable<UpdateFile> installed = null) {
            // A null list skips backup removal, and the journal and archive are still handled.
            if (installed != null) foreach (UpdateFile file in installed) {
                // Deletes the .teltemex-old backups that Install left for the given files.
                string backup = UpdateEngine.Target(root, file.Path) + ".teltemex-old";
                UpdateEngine.NoLinks(backup); if (File.Exists(backup)) File.Delete(backup);
            }
            string journal = Journal(root, state); UpdateEngine.NoLinks(journal); if (File.Exists(journal)) File.Delete(journal);
            // The trailing separator stops a sibling folder such as downloads2 from passing the
            // prefix test. The journal is already gone when this check throws.
            if (archive != null) { string folder = Path.GetFullPath(Path.Combine(state, "downloads")) + Path.DirectorySeparatorChar; string full = Path.GetFullPath(archive);
                if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new IOException("Архив вне кеша загрузок."); UpdateEngine.NoLinks(full); if (File.Exists(full)) File.Delete(full); }
        }
    }

    public sealed class UpdateFile { public string Path; public long Size; public string Hash; }
    /// <summary>
    /// Unpacked must equal the sum of the archive's entry lengths. Install and Space both rely on
    /// it.
    /// </summary>
    public sealed class ClientArchive { public UpdateFile File; public long Unpacked; }
}
