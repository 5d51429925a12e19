/*
 * Tests LauncherUpdater against an UpdateServer fixture. They stage a served launcher release and
 * read the protected job back. They then consume the resume step once, check Verify, and show that
 * stale or misplaced jobs and other release names are refused.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TelteMex;
using Xunit;

public class SelfUpdateTests : IDisposable
{
    readonly UpdateServer server = new UpdateServer();
    readonly CancellationToken none = CancellationToken.None;
    string staged;

    public void Dispose()
    {
        server.Dispose();
        // The staged job's folder lies outside the fixture, so it is removed here as well.
        if (staged != null && Directory.Exists(Path.GetDirectoryName(staged))) Directory.Delete(Path.GetDirectoryName(staged), true);
    }

    [Fact]
    public async Task StagedJobIsReadBackAndResumedOnce()
    {
        // The release is the running launcher's own bytes, so its hash matches and Needed is false
        // until the hash is changed at the end.
        var built = server.Serve("updates/TelteMex.exe", File.ReadAllBytes(LauncherUpdater.Executable));
        server.WriteManifest("VERSION|1\nFILE|readme.txt|1|" + built.Hash + "\n#LAUNCHER|TelteMex.exe|" + built.Size + "|" + built.Hash + "\n");
        var manifest = await new UpdateEngine(server.State, null, null).ReadManifest(server.Manifest, none);
        var release = manifest.Launchers["TelteMex.exe"];
        Assert.False(LauncherUpdater.Needed(manifest));

        string secret = Credentials.Protect("player", "Secret9");
        // Staging writes the job and places updater-host.exe next to it. The account, the
        // protected secret and world 3 must read back unchanged.
        staged = await LauncherUpdater.Stage(server.Manifest, release, "player", secret, 3, none);
        var job = LauncherUpdater.ReadJob(staged);
        Assert.Equal("player", job.Account);
        Assert.Equal(secret, job.Secret);
        Assert.Equal(3, job.World);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(staged), "updater-host.exe")));

        // ConsumeResume returns the job, leaves a "resumed" marker and deletes the job file, so a
        // second call fails.
        Assert.Equal("player", LauncherUpdater.ConsumeResume(staged).Account);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(staged), "resumed")));
        Assert.False(File.Exists(staged));
        Assert.ThrowsAny<IOException>(() => LauncherUpdater.ConsumeResume(staged));
        release.Hash = new string('0', 64);
        Assert.True(LauncherUpdater.Needed(manifest));
    }

    [Fact]
    public void VerifyRefusesAnythingButTheLauncherItWasPromised()
    {
        byte[] launcher = File.ReadAllBytes(LauncherUpdater.Executable);
        string file = Path.Combine(server.Top, "payload.exe");
        File.WriteAllBytes(file, launcher);
        string hash = UpdateServer.Sha256(launcher);
        // First a wrong size, then a wrong hash. After that come files whose size and hash do
        // match but which are not the launcher: zeros and the test assembly.
        Assert.Throws<IOException>(() => LauncherUpdater.Verify(file, launcher.Length + 1, hash, none));
        Assert.Throws<IOException>(() => LauncherUpdater.Verify(file, launcher.Length, new string('0', 64), none));
        foreach (byte[] other in new[] { new byte[4096], File.ReadAllBytes(typeof(SelfUpdateTests).Assembly.Location) })
        {
            File.WriteAllBytes(file, other);
            Assert.Throws<IOException>(() => LauncherUpdater.Verify(file, other.Length, UpdateServer.Sha256(other), none));
        }
    }

    [Fact]
    public async Task StaleOrMisplacedJobsAndOtherReleasesAreRefused()
    {
        foreach (var (folder, age, message) in new[] { (Guid.NewGuid().ToString("N"), 16, "Задание обновления истекло."), ("job", 0, "Небезопасный путь задания.") })
        {
            var job = new LauncherUpdateJob { Root = server.Top, OldHash = new string('a', 64), NewHash = new string('b', 64), Size = 4096, Created = DateTime.UtcNow.AddMinutes(-age).Ticks };
            string path = Path.Combine(server.Top, "state", "self-update", folder, "job.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The job is JSON protected for the current user, which ReadJob opens far enough to
            // reach its age and path checks.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(job)), null, DataProtectionScope.CurrentUser));
            Assert.Equal(message, Assert.Throws<IOException>(() => LauncherUpdater.ReadJob(path)).Message);
        }
        // A release named other than TelteMex.exe is refused by Stage.
        var dev = new UpdateFile { Path = "TelteMex_dev.exe", Size = 4096, Hash = new string('b', 64) };
        await Assert.ThrowsAsync<IOException>(() => LauncherUpdater.Stage(server.Manifest, dev, "player", "", 0, none));
    }
}
