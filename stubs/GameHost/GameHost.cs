// Stand-in for the game's program with the mod loader in it: loads the plug-ins, runs the engine's frames, turns
// typed lines into key presses and the game's SetSpeed calls, and prints the overlay and the log.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using TheBazaar;
using UnityEngine;
using UnityEngine.InputSystem;

public static class GameHost
{
    public static readonly CombatSimHandler Game = new CombatSimHandler();

    /// <summary>Loads a plug-in assembly and starts each [BepInPlugin] type in it on a GameObject of its own, as the loader does.</summary>
    public static void Load(string path)
    {
        foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false))
                new GameObject(type.FullName).AddComponent(type);
    }

    /// <summary>A Key name presses that key for the next frame; "speed N" makes the game set its combat speed to N.</summary>
    public static void Input(string line)
    {
        Key key;
        if (Enum.TryParse(line, out key) && Enum.IsDefined(typeof(Key), line)) Keyboard.current.Press(key);
        else if (line.StartsWith("speed ")) Game.SetSpeed(float.Parse(line.Substring(6), CultureInfo.InvariantCulture));
    }

    public static void Frame() { PlayerLoop.Frame(); }

    /// <summary>Ends the game: its objects and their coroutines are gone.</summary>
    public static void Quit() { PlayerLoop.Clear(); }

    /// <summary>GameHost PLUGIN.dll…: about 60 frames a second, one typed line a frame, until input ends or says quit.</summary>
    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        foreach (string path in args) Load(path);
        var lines = new ConcurrentQueue<string>();
        var ended = new ManualResetEventSlim();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") lines.Enqueue(line.Trim());
            ended.Set();
        }) { IsBackground = true }.Start();
        while (!ended.IsSet || !lines.IsEmpty)
        {
            string line;
            if (lines.TryDequeue(out line)) Input(line);
            Frame();
            Thread.Sleep(16);
        }
        Quit();
    }
}
