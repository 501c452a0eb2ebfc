using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>The plug-in in the stand-in game against the activation server's stand-in, which refuses everything.</summary>
public class ActivationTests : GameTest
{
    const string Refusal = "активация недоступна";
    readonly Process _server;
    readonly StringBuilder _requests = new StringBuilder();

    public ActivationTests() : this(FreePort()) { }

    ActivationTests(int port) : base(port)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivationServer.exe") + "\" " + port)
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        _server = Process.Start(psi);
        // Waiting for this first line means no test starts before the server listens on the port.
        _server.StandardOutput.ReadLine(); // listening
        // Each later output line is one request the server saw. Draining it on a background thread
        // keeps the pipe from filling and the server from blocking.
        new Thread(() =>
        {
            string line;
            while ((line = _server.StandardOutput.ReadLine()) != null) lock (_requests) _requests.AppendLine(line);
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Locked because the reader thread may be appending at the same moment.
    /// </summary>
    string Requests { get { lock (_requests) return _requests.ToString(); } }

    [Fact]
    public void LoginOnF9IsRefusedAndSpeedStaysUnchanged()
    {
        Start();
        Press("F9");
        Assert.Matches(@"\[browser\] https://activation-server\.example/login\?sid=[A-Za-z0-9_-]{24}&dev=[0-9a-f]{64}&name=\S+", Output.ToString());

        RunUntil("[overlay] Вход не удался: " + Refusal);
        Assert.Matches(@"GET /poll\?sid=[A-Za-z0-9_-]{24} -> 200", Requests);
        Press("speed 2");
        Assert.Equal(2f, GameHost.Game.Speed);
    }

    [Fact]
    public void StoredTokenIsSentForRefreshRefusedAndCleared()
    {
        WriteConfig("[Activation]\nToken = abc.def\n");
        Start();
        RunUntil("[overlay] Ускорение боёв отключено: " + Refusal);

        Assert.Contains("POST /refresh {\"token\":\"abc.def\"} -> 200", Requests);
        // A refused refresh leaves the key with an empty value rather than removing it.
        Assert.Matches(@"Token = \r?\n", File.ReadAllText(ConfigPath));
    }

    public override void Dispose()
    {
        _server.Kill();
        _server.Dispose();
        base.Dispose();
    }
}
