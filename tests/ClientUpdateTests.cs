/*
 * Drives UpdateEngine and BootstrapInstaller against an UpdateServer fixture that serves files and
 * a manifest from temporary folders. Each test writes the served bytes, a manifest built from
 * UpdateServer.Line, and any existing client files. It then runs either a check (apply false) or
 * an update, and inspects the client and state folders. Run returns how many files still differ
 * from the manifest. A first install goes through ReadManifest, Needed, Space, FetchArchive,
 * Install, a full Run and Complete, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelteMex;
using Xunit;

public class ClientUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets fresh folders, and Dispose
    /// removes them.
    /// </summary>
    readonly UpdateServer server = new UpdateServer();
    readonly CancellationToken none = CancellationToken.None;

    public void Dispose() { server.Dispose(); }

    // Made as Launcher.UpdateClient makes it, with the game-running check answered by the test.
    UpdateEngine Engine(bool gameRunning = false) { return new UpdateEngine(server.State, null, () => gameRunning, true); }
    string InClient(string path) { return Path.Combine(server.Client, path); }
    static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    // A manifest line for a file that the test lists but does not serve.
    static string Listed(string path, string text) { return UpdateServer.Line(new UpdateFile { Path = path, Size = Bytes(text).Length, Hash = UpdateServer.Sha256(Bytes(text)) }); }

    /// <summary>
    /// Serves three files, one of them in a nested folder, and lists all three in the manifest. The
    /// records are returned so that tests can compare installed hashes against them.
    /// </summary>
    List<UpdateFile> ServeClient(string version = "1.0")
    {
        var files = new List<UpdateFile> { server.Serve("RF_Online.bin", Bytes("game binary")), server.Serve("Data/Sub/item.edf", Bytes("items")), server.Serve("readme.txt", Bytes("notes")) };
        server.WriteManifest("VERSION|" + version + "\n" + string.Concat(files.Select(UpdateServer.Line)));
        return files;
    }

    static byte[] Zip(params string[] pathsAndTexts)
    {
        using (var memory = new MemoryStream())
        {
            // The ZipArchive is disposed before memory.ToArray, because the archive's central
            // directory is only written on dispose.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                for (int i = 0; i < pathsAndTexts.Length; i += 2)
                {
                    byte[] data = Bytes(pathsAndTexts[i + 1]);
                    using (var entry = zip.CreateEntry(pathsAndTexts[i]).Open()) entry.Write(data, 0, data.Length);
                }
            return memory.ToArray();
        }
    }

    /// <summary>
    /// The last field is the declared unpacked total. For example, with the entries "game binary"
    /// and "items" it is 11 + 5 = 16, as used below.
    /// </summary>
    static string ArchiveLine(byte[] zip, long unpacked) { return "#ARCHIVE|client.zip|" + zip.Length + "|" + UpdateServer.Sha256(zip) + "|" + unpacked + "\n"; }

    [Fact]
    public async Task CheckCountsFilesToUpdateAndWritesNothing()
    {
        ServeClient();
        File.WriteAllText(InClient("RF_Online.bin"), "game binarX");
        File.WriteAllText(InClient("readme.txt"), "notes");
        // RF_Online.bin has other bytes, Data/Sub/item.edf is missing and readme.txt matches, so 2
        // files differ. The next assertions show that a check leaves the folder exactly as the
        // test wrote it.
        Assert.Equal(2, await Engine().Run(server.Client, server.Manifest, false, none));
        Assert.Equal(new[] { "RF_Online.bin", "readme.txt" }, Directory.GetFileSystemEntries(server.Client).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("game binarX", File.ReadAllText(InClient("RF_Online.bin")));
    }

    [Fact]
    public async Task UpdateInstallsTheFilesAndAFollowingCheckFindsNothing()
    {
        var files = ServeClient("2.5");
        var engine = Engine();
        Assert.Equal(0, await engine.Run(server.Client, server.Manifest, true, none, false));
        // Every installed file must hash to its manifest hash when read back with the engine's own
        // Hash.
        foreach (var file in files) Assert.Equal(file.Hash, UpdateEngine.Hash(InClient(file.Path), none));
        string id = UpdateEngine.Identity(server.Client);
        // The installed version is stored per client folder, under a name taken from Identity.
        // After a finished update, no pending mark is left.
        Assert.Equal("2.5", File.ReadAllText(Path.Combine(server.State, "version-" + id + ".txt")));
        Assert.False(File.Exists(Path.Combine(server.State, "pending-" + id + ".txt")));
        Assert.Equal(0, await engine.Run(server.Client, server.Manifest, false, none, true));
        Assert.Equal(0, await engine.Run(server.Client, server.Manifest, false, none, false));
        // RF_Online.bin is always hashed again; the other two come from the cache.
        Assert.Equal(2, engine.CacheHits);
    }

    [Fact]
    public async Task FirstInstallUnpacksTheArchiveAndCompletes()
    {
        byte[] zip = Zip("RF_Online.bin", "game binary", "Data/Sub/item.edf", "items");
        server.Serve("client.zip", zip);
        // The files are listed but not served, so only the unpacked archive can provide them.
        server.WriteManifest("VERSION|1\n" + ArchiveLine(zip, 16) + Listed("RF_Online.bin", "game binary") + Listed("Data/Sub/item.edf", "items"));
        var engine = Engine();
        var manifest = await engine.ReadManifest(server.Manifest, none);
        // Needed is true here because the client folder is empty.
        Assert.True(BootstrapInstaller.Needed(server.Client, server.State));
        BootstrapInstaller.Space(server.Client, server.State, manifest.Archive);
        string archive = await engine.FetchArchive(manifest.Archive, server.Manifest, none);
        BootstrapInstaller.Install(server.Client, server.State, archive, manifest, null, none, () => false, true);
        // Nothing but the archive is served, so the full pass can only succeed on unpacked files.
        Assert.Equal(0, await engine.Run(server.Client, server.Manifest, true, none, true));
        // Complete must delete the fetched archive and clear the pending mark. After that, Needed
        // turns false.
        BootstrapInstaller.Complete(server.Client, server.State, archive, manifest.Files);
        Assert.Equal("items", File.ReadAllText(InClient("Data/Sub/item.edf")));
        Assert.False(File.Exists(archive));
        Assert.False(BootstrapInstaller.Pending(server.Client, server.State));
        Assert.False(BootstrapInstaller.Needed(server.Client, server.State));
    }

    [Fact]
    public async Task FileWithOtherBytesThanItsHashFailsAndLeavesTheDestination()
    {
        // The manifest takes the hash of "new notes". The served bytes are then swapped for "bad
        // notes", which has the same 9 bytes, so only the SHA-256 check can catch it.
        var file = server.Serve("readme.txt", Bytes("new notes"));
        server.WriteManifest("VERSION|1\n" + UpdateServer.Line(file));
        server.Serve("readme.txt", Bytes("bad notes"));
        File.WriteAllText(InClient("readme.txt"), "old");
        var error = await Assert.ThrowsAsync<IOException>(() => Engine().Run(server.Client, server.Manifest, true, none));
        Assert.StartsWith("Размер или SHA-256 не совпадает", error.Message);
        Assert.Equal("old", File.ReadAllText(InClient("readme.txt")));
    }

    [Fact]
    public async Task InstallRefusesWhileTheGameRuns()
    {
        ServeClient();
        // A check still works while the game runs and counts all 3 files as missing. Update and
        // Install must both refuse, and the client folder stays empty.
        Assert.Equal(3, await Engine(true).Run(server.Client, server.Manifest, false, none));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine(true).Run(server.Client, server.Manifest, true, none));
        Assert.Throws<IOException>(() => BootstrapInstaller.Install(server.Client, server.State, "client.zip", new ClientManifest(), null, none, () => true, true));
        Assert.Empty(Directory.GetFileSystemEntries(server.Client));
    }

    [Fact]
    public async Task EmbeddedConnectionFileAndLocalSettingsAreLeftAlone()
    {
        var files = new[] { server.Serve("RFBC.ini", Bytes("[Server]\n")), server.Serve("R3Engine.ini", Bytes("[RenderState]\n")), server.Serve("RF_Online.bin", Bytes("game binary")) };
        byte[] zip = Zip("RFBC.ini", "[Server]\n", "R3Engine.ini", "[RenderState]\n", "RF_Online.bin", "game binary");
        server.Serve("client.zip", zip);
        // The unpacked total 34 is 9 bytes of "[Server]\n", plus 14 of "[RenderState]\n", plus 11
        // of "game binary".
        server.WriteManifest("VERSION|1\n" + ArchiveLine(zip, 34) + string.Concat(files.Select(UpdateServer.Line)));
        File.WriteAllText(InClient("R3Engine.ini"), "mine");
        var engine = Engine();
        var manifest = await engine.ReadManifest(server.Manifest, none);
        BootstrapInstaller.Install(server.Client, server.State, await engine.FetchArchive(manifest.Archive, server.Manifest, none), manifest, null, none, () => false, true);
        Assert.True(File.Exists(InClient("RF_Online.bin")));
        // RF_Online.bin is deleted so that the following update must fetch it again. RFBC.ini must
        // still not appear, and the user's R3Engine.ini must keep "mine".
        File.Delete(InClient("RF_Online.bin"));
        Assert.Equal(0, await engine.Run(server.Client, server.Manifest, true, none, true));
        Assert.True(File.Exists(InClient("RF_Online.bin")));
        Assert.False(File.Exists(InClient("RFBC.ini")));
        Assert.Equal("mine", File.ReadAllText(InClient("R3Engine.ini")));
    }

    [Fact]
    public void InstallerRefusesAnArchiveThatDoesNotMatchTheManifestBeforeWriting()
    {
        string bin = Listed("RF_Online.bin", "game binary");
        string archive = Path.Combine(server.State, "client.zip");
        // The first archive has an entry that the manifest does not list. The second unpacks to 11
        // bytes against a declared 12. In both cases nothing may be written and no pending mark
        // may remain.
        foreach (var (zip, unpacked, message) in new[] {
            (Zip("RF_Online.bin", "game binary", "extra.txt", "x"), 12L, "Запрещённый или повторный путь в архиве: extra.txt"),
            (Zip("RF_Online.bin", "game binary"), 12L, "Объём распаковки не совпадает с манифестом.") })
        {
            File.WriteAllBytes(archive, zip);
            var manifest = ClientManifest.Parse("VERSION|1\n" + ArchiveLine(zip, unpacked) + bin);
            Assert.Equal(message, Assert.Throws<IOException>(() => BootstrapInstaller.Install(server.Client, server.State, archive, manifest, null, none, () => false, true)).Message);
            Assert.Empty(Directory.GetFileSystemEntries(server.Client));
            Assert.False(BootstrapInstaller.Pending(server.Client, server.State));
        }
    }

    [Fact]
    public async Task PartialDownloadIsResumedWithARange()
    {
        // Byte i is (i * 7) mod 256, so byte 1 is 7. The zero-filled first half served later
        // differs from the real one.
        byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
        var file = server.Serve("Data/big.pak", data);
        server.WriteManifest("VERSION|1\n" + UpdateServer.Line(file));
        // The engine's part name: a digest of the upper-cased path, then the expected hash.
        string part = Path.Combine(server.State, "downloads", UpdateServer.Sha256(Bytes("DATA/BIG.PAK")).Substring(0, 16).ToUpperInvariant() + "-" + file.Hash + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllBytes(part, data.Take(2048).ToArray());
        // The served first half is now wrong, so only a Range request for the rest gives the file.
        server.Serve("Data/big.pak", new byte[2048].Concat(data.Skip(2048)).ToArray());
        // The result can only equal data if the engine kept the .part bytes and fetched the rest.
        Assert.Equal(0, await Engine().Run(server.Client, server.Manifest, true, none));
        Assert.Equal(data, File.ReadAllBytes(InClient("Data/big.pak")));
    }
}
