/*
 * Opens R3Engine.ini in a temporary folder through GameOptions, edits keys and saves. The saved
 * bytes must keep the file's encoding, byte order mark, comments and spacing, and the backup must
 * hold the old bytes. Unsafe keys, and saves that are blocked or that follow a change by another
 * program, must be refused. The last test covers Credentials.Protect and Read.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelteMex;
using Xunit;

public class SettingsAndProfilesTests : IDisposable
{
    static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
    /// <summary>
    /// Each test instance gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "teltemex-ini-" + Guid.NewGuid().ToString("N"));
    string Ini { get { return Path.Combine(root, "R3Engine.ini"); } }

    public SettingsAndProfilesTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    GameOptions Open(byte[] bytes) { File.WriteAllBytes(Ini, bytes); return new GameOptions(root); }

    [Fact]
    public void SaveWritesTheDialogsChangesAndKeepsTheFileFormat()
    {
        byte[] before = Cp1251.GetBytes("[RenderState]\r\nScreenXSize=1280\r\nScreenYSize=720\r\nbFullScreen=TRUE ; полный экран\r\nSeeDistance = 5 ;far\r\n");
        var options = Open(before);
        options.SetScreen("1920x1080", true);
        options.Set("RenderState", "SeeDistance", "7");
        string backup = options.Save(() => false);
        // " 5 " becomes "7 ", so the space before "=" and before the comment is kept. The
        // unchanged bFullScreen line keeps its comment.
        Assert.Equal(Cp1251.GetBytes("[RenderState]\r\nScreenXSize=1920\r\nScreenYSize=1080\r\nbFullScreen=TRUE ; полный экран\r\nSeeDistance =7 ;far\r\n"), File.ReadAllBytes(Ini));
        Assert.Equal(before, File.ReadAllBytes(backup));
    }

    [Fact]
    public void Utf8ByteOrderMarkIsKept()
    {
        var options = Open(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("[RenderState]\nGamma=1 ; яркость\n")).ToArray());
        options.Set("RenderState", "Gamma", "1.2");
        options.Save(() => false);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("[RenderState]\nGamma=1.2 ; яркость\n")), File.ReadAllBytes(Ini));
    }

    [Fact]
    public void SetScreenRules()
    {
        var options = Open(Encoding.ASCII.GetBytes("[RenderState]\nScreenXSize=1280\nScreenYSize=720\nbFullScreen=TRUE\n"));
        // The separator must be "x", and 600x480 is refused.
        Assert.Throws<InvalidDataException>(() => options.SetScreen("1920*1080", true));
        Assert.Throws<InvalidDataException>(() => options.SetScreen("600x480", true));
        // The third argument writes bFullScreen as FALSE. The missing bBorderless is appended at
        // the end of the section.
        options.SetScreen("2560x1440", true, true);
        options.Save(() => false);
        Assert.Equal("[RenderState]\nScreenXSize=2560\nScreenYSize=1440\nbFullScreen=FALSE\nbBorderless=TRUE\n", File.ReadAllText(Ini));

        options = Open(Encoding.ASCII.GetBytes("[RenderState]\nScreenXSize=1280\nScreenYSize=720\nbFullScreen=TRUE\nbBorderless=FALSE ; frame\n"));
        options.SetScreen("1280x720", false, true);
        options.Save(() => false);
        // Rewriting bBorderless moves its old comment onto its own line above the key.
        Assert.Equal("[RenderState]\nScreenXSize=1280\nScreenYSize=720\nbFullScreen=FALSE\n; frame\nbBorderless=TRUE\n", File.ReadAllText(Ini));
    }

    [Fact]
    public void KeysAndSavesAreRefusedWhenUnsafe()
    {
        var options = Open(Encoding.ASCII.GetBytes("[RenderState]\nGamma=1\nGamma=2\nSeeDistance=5\n"));
        // A missing key cannot be set, and a key that appears twice cannot be read.
        Assert.Throws<InvalidDataException>(() => options.Set("RenderState", "Missing", "1"));
        Assert.Throws<InvalidDataException>(() => options.Get("RenderState", "Gamma", "1"));
        options.Set("RenderState", "SeeDistance", "7");
        // The callback passed to Save can block it. Once another program has changed the file,
        // Save refuses and the file keeps that program's text with SeeDistance still 5.
        Assert.Throws<IOException>(() => options.Save(() => true));
        File.AppendAllText(Ini, "; other program\n");
        Assert.Throws<IOException>(() => options.Save(() => false));
        Assert.EndsWith("SeeDistance=5\n; other program\n", File.ReadAllText(Ini));
        // 1048577 bytes is 1 MiB plus one byte, which is refused on open.
        Assert.Throws<InvalidDataException>(() => Open(new byte[1048577]));
    }

    [Fact]
    public void ProfilePasswordRoundTripsForItsLoginOnly()
    {
        string blob = Credentials.Protect("Player", "pass\nword");
        // The login matches regardless of case, a newline in the password survives, and any other
        // login cannot decrypt the blob.
        Assert.Equal("pass\nword", Credentials.Read("PLAYER", blob));
        Assert.Throws<CryptographicException>(() => Credentials.Read("Other", blob));
    }
}
