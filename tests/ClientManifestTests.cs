/*
 * Tests for ClientManifest.Parse and ClientManifest.SafePath, which call them on fixed text. A
 * well-formed manifest must come back with normalized paths, sizes, hashes, the archive entry and
 * the launcher entry. Each malformed manifest, and each path that is unsafe or reserved, must
 * raise InvalidDataException and nothing else.
 */
using System.IO;
using System.Linq;
using TelteMex;
using Xunit;

public class ClientManifestTests
{
    const string A = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    const string B = "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB";

    [Fact]
    public void GoodManifestGivesFilesArchiveAndLauncher()
    {
        // The input covers a byte order mark, a comment line, CRLF line ends, spaces around the
        // version, a backslash path that comes back with a forward slash, and an upper-case hash
        // that is stored lower-cased. The second FILE line separates with commas, yet the path
        // keeps its own comma as "a,b.txt" and the size is still read as 0.
        var m = ClientManifest.Parse("\uFEFF# comment\r\nVERSION| 1.2 \r\nFILE|Data\\item.edf|10|" + A + "\r\nFILE|a,b.txt,0," + B + "\r\n#ARCHIVE|client.zip|100|" + A + "|400\r\n#LAUNCHER|TelteMex.exe|2048|" + B + "\r\n");
        Assert.Equal("1.2", m.Version);
        Assert.Equal(new[] { "Data/item.edf", "a,b.txt" }, m.Files.Select(f => f.Path));
        Assert.Equal(new[] { 10L, 0L }, m.Files.Select(f => f.Size));
        Assert.Equal(B.ToLowerInvariant(), m.Files[1].Hash);
        Assert.Equal("client.zip", m.Archive.File.Path);
        Assert.Equal(400, m.Archive.Unpacked);
        Assert.Equal(2048, m.Launchers["TelteMex.exe"].Size);
    }

    /// <summary>
    /// Cases in order: no VERSION line, no files, paths "a" and "A" that differ only by case, a
    /// short hash, a negative size, a parent step, a reserved device name, a path ending in
    /// .teltemex-new, an archive inside a folder, a launcher other than TelteMex.exe, and an
    /// unknown DELETE directive.
    /// </summary>
    [Theory]
    [InlineData("FILE|a|1|" + A)]
    [InlineData("VERSION|1")]
    [InlineData("VERSION|1\nFILE|a|1|" + A + "\nFILE|A|2|" + A)]
    [InlineData("VERSION|1\nFILE|a|1|abc")]
    [InlineData("VERSION|1\nFILE|a|-1|" + A)]
    [InlineData("VERSION|1\nFILE|../x|1|" + A)]
    [InlineData("VERSION|1\nFILE|con.txt|1|" + A)]
    [InlineData("VERSION|1\nFILE|a/b.teltemex-new|1|" + A)]
    [InlineData("VERSION|1\nFILE|a|1|" + A + "\n#ARCHIVE|dir/client.zip|100|" + A + "|400")]
    [InlineData("VERSION|1\nFILE|a|1|" + A + "\n#LAUNCHER|Other.exe|2048|" + A)]
    [InlineData("VERSION|1\nFILE|a|1|" + A + "\nDELETE|a")]
    public void RefusesBadManifests(string text)
    {
        Assert.Throws<InvalidDataException>(() => ClientManifest.Parse(text));
    }

    /// <summary>
    /// Cases in order: an absolute path, a reserved device name that has an extension and sits
    /// inside a folder, a folder name that ends in a dot, and a wildcard character.
    /// </summary>
    [Theory]
    [InlineData("/abs")]
    [InlineData("a/COM1.log")]
    [InlineData("dir./a")]
    [InlineData("a?b")]
    public void SafePathRefusesUnsafeOrReservedPaths(string path)
    {
        Assert.Throws<InvalidDataException>(() => ClientManifest.SafePath(path));
    }
}
