using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarmonyLib;
using Xunit;

// The plug-in's statics, Harmony's patches, the stand-in's player loop, the console and the current folder are
// shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in in the stand-in game as GameHost's Main does, in a game folder of its own.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    protected readonly StringWriter Output = new StringWriter();
    readonly string _oldFolder = Environment.CurrentDirectory;
    readonly TextWriter _oldOut = Console.Out;

    /// <summary>The plug-in's server address goes to this loopback port.</summary>
    protected GameTest(int serverPort)
    {
        Environment.CurrentDirectory = Folder;
        Environment.SetEnvironmentVariable("STUB_URL_MAP", "https://activation-server.example=http://127.0.0.1:" + serverPort);
        Console.SetOut(Output);
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected string ConfigPath { get { return Path.Combine(Folder, "BepInEx", "config", "bazaar.combatspeed.cfg"); } }

    protected void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, text);
    }

    protected void Start()
    {
        GameHost.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BazaarCombatSpeed.dll"));
        GameHost.Frame();
    }

    protected void Press(string line)
    {
        GameHost.Input(line);
        GameHost.Frame();
    }

    /// <summary>Runs frames until the output holds the text, for 20 s at the most.</summary>
    protected void RunUntil(string text)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!Output.ToString().Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "not seen: " + text + "\n" + Output);
            GameHost.Frame();
            Thread.Sleep(10);
        }
    }

    public virtual void Dispose()
    {
        GameHost.Quit();
        new Harmony("bazaar.combatspeed").UnpatchAll("bazaar.combatspeed");
        Console.SetOut(_oldOut);
        Environment.CurrentDirectory = _oldFolder;
        Directory.Delete(Folder, true);
    }
}
