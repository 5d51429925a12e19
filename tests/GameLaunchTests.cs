/*
 * Calls GameRunner and GameSessions static members directly with fixed inputs. It covers the
 * helper's argument checks, Windows command-line quoting, the window policy, and the refusal of
 * rights whose signature does not verify.
 */
using System;
using System.IO;
using TelteMex;
using Xunit;

public class GameLaunchTests
{
    [Fact]
    public void HelperAcceptsThePipeNameThatStartMakes()
    {
        // Made as GameRunner.Start makes it. On Mono no launcher pipe exists, so Connect waits
        // 15 s and the helper returns 1 instead of refusing the arguments with 2.
        string name = BuildFlavor.Name + "-" + Guid.NewGuid().ToString("N");
        Assert.Equal(1, GameRunner.Helper(name, "12345"));
    }

    [Theory]
    [InlineData("Other-0123456789abcdef0123456789abcdef", "1")]
    [InlineData("TelteMex-0123456789abcdef0123456789abcdef0", "1")]
    [InlineData("TelteMex-0123456789abcdef0123456789abcdef", "parent")]
    public void HelperRefusesBadArguments(string name, string parent)
    {
        Assert.Equal(2, GameRunner.Helper(name, parent));
    }

    [Fact]
    public void PolicyAllowsWindowsByTheFirstWindowsRights()
    {
        GameSessions.Policy(0, false, false, false);
        GameSessions.Policy(1, true, true, false);
        GameSessions.Policy(2, true, false, false, true);
        // The number after the limit text equals the first argument in each case: 1, 2 and 3.
        Assert.StartsWith("Достигнут лимит: 1 ", Assert.Throws<IOException>(() => GameSessions.Policy(1, true, false, false)).Message);
        Assert.StartsWith("Достигнут лимит: 2 ", Assert.Throws<IOException>(() => GameSessions.Policy(2, true, true, false)).Message);
        Assert.StartsWith("Достигнут лимит: 3 ", Assert.Throws<IOException>(() => GameSessions.Policy(3, true, false, false, true)).Message);
        Assert.StartsWith("Первое окно не подтверждено", Assert.Throws<IOException>(() => GameSessions.Policy(1, false, true, false)).Message);
        Assert.Equal("Для нового окна выберите другой аккаунт.", Assert.Throws<IOException>(() => GameSessions.Policy(1, true, false, true, true)).Message);
    }

    [Fact]
    public void QuoteFollowsTheWindowsRules()
    {
        Assert.Equal("\"a b\"", GameRunner.Quote("a b"));
        // Backslashes before a quote are doubled and the quote is escaped. A trailing backslash is
        // doubled before the closing quote, other backslashes stay as they are, and null gives an
        // empty quoted argument.
        Assert.Equal("\"a\\\\\\\"b\"", GameRunner.Quote("a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", GameRunner.Quote("C:\\dir\\"));
        Assert.Equal("\"C:\\dir\\x\"", GameRunner.Quote("C:\\dir\\x"));
        Assert.Equal("\"\"", GameRunner.Quote(null));
    }

    [Fact]
    public void StartRefusesRightsThatTheKeyDidNotSign()
    {
        string rights = LoginTests.Forged("{\"account\":\"player\"}");
        bool launched = false;
        var error = Assert.Throws<IOException>(() => GameSessions.Start(new GameStart { Account = "player", Rights = rights },
            () => { launched = true; return null; }));
        Assert.Equal("Подпись статуса аккаунта недействительна.", error.Message);
        Assert.False(launched);
    }
}
