/*
 * Runs RfSession against the in-process LoginServer stub on a loopback port that the system picks,
 * with one account and two worlds. The tests cover sign-in, the world list, world selection, the
 * login field limits and the rights checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LoginServerStub;
using TelteMex;
using Xunit;

public class LoginTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which Config reads back from server.Port. The
    /// second world's Cyrillic name checks that names survive code page 1251.
    /// </summary>
    readonly LoginServer server = new LoginServer(0, new Dictionary<string, string> { { "player", "Secret9" } }, new List<StubWorld>
    {
        new StubWorld { Name = "Alpha", Address = "127.0.0.2", Port = 27780 },
        new StubWorld { Name = "Мир Бета", Address = "127.0.0.3", Port = 27781 }
    });

    public void Dispose() { server.Dispose(); }

    /// <summary>
    /// With an empty world host and port 0, the first SelectWorld below connects to the address the
    /// server returned. A host and port given here replace it, as the second call shows.
    /// </summary>
    RfConnectionInfo Config(string worldHost = "", ushort worldPort = 0)
    {
        return new RfConnectionInfo { Host = "127.0.0.1", Port = server.Port, WorldHost = worldHost, WorldPort = worldPort };
    }

    [Fact]
    public void SignInReturnsTheWorldList()
    {
        using (var session = new RfSession(CancellationToken.None, line => { }))
        {
            var worlds = session.Authenticate("player", "Secret9", Config());
            Assert.Equal(new[] { "Alpha", "Мир Бета" }, worlds.Select(w => w.Name));
            // World indexes follow the order of the list, starting at 0.
            Assert.Equal(new ushort[] { 0, 1 }, worlds.Select(w => w.Index));
        }
    }

    [Fact]
    public void WrongPasswordEndsInTheLaunchersMessage()
    {
        using (var session = new RfSession(CancellationToken.None))
            Assert.Equal("Неверный логин или пароль.", Assert.Throws<InvalidOperationException>(() => session.Authenticate("player", "Wrong9", Config())).Message);
    }

    [Fact]
    public void SelectWorldBuildsTheGameStart()
    {
        using (var session = new RfSession(CancellationToken.None))
        {
            var worlds = session.Authenticate("player", "Secret9", Config());
            GameStart start = session.SelectWorld(worlds[1], ".", "player", "Secret9", Config());
            Assert.Equal("127.0.0.3", start.Host);
            Assert.Equal(27781, start.Port);
            Assert.Equal(93, start.DefaultSet.Length);
            Assert.Equal(Path.GetFullPath("."), start.Root);
            start = session.SelectWorld(worlds[0], ".", "player", "Secret9", Config("127.0.0.9", 30000));
            Assert.Equal("127.0.0.9", start.Host);
            Assert.Equal(30000, start.Port);
            // The stub has no world at index 7 and answers with code 1, which the session reports
            // in its message.
            Assert.Equal("Мир отклонил подключение (код 1).", Assert.Throws<InvalidOperationException>(() =>
                session.SelectWorld(new RfWorld { Name = "Gone", Index = 7 }, ".", "player", "Secret9", Config())).Message);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("ThirteenChars")]
    [InlineData("漢字")]
    public void FixedRefusesValuesThatDoNotFitTheLoginPacket(string value)
    {
        Assert.Throws<InvalidOperationException>(() => RfSession.Fixed(value));
    }

    [Fact]
    public void RightsCheckStaysInForce()
    {
        Assert.Equal("Не удалось подтвердить Premium/GM на сервере. Повторите вход позже.",
            Assert.Throws<IOException>(() => Entitlements.Fetch("player", "Secret9", CancellationToken.None, "127.0.0.1")).Message);
        // Verify must reject a payload that claims GM rights when its signature is not valid.
        Assert.Throws<IOException>(() => Entitlements.Verify(Forged("{\"account\":\"player\",\"gm\":true}"), "player"));
    }

    /// <summary>A rights envelope with the given payload and a signature that the key did not make.</summary>
    internal static string Forged(string payload)
    {
        return "{\"payload\":\"" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
    }
}
