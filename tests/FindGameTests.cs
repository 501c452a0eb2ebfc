using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

/// <summary>Runs the built findgame.exe under Mono against a registry and folders made in a temporary folder.</summary>
public class FindGameTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own random folder, registry
    /// and output file.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() { Directory.Delete(_dir, true); }

    string Game(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "TheBazaar.exe"), "");
        return folder;
    }

    /// <summary>Mono's registry: a folder a key (lower case) with its values in values.xml.</summary>
    void Reg(string store, string key, string name, string value)
    {
        string dir = Path.Combine(_dir, store, key.ToLowerInvariant());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            "<values><value name=\"" + name + "\" type=\"string\">" + value + "</value></values>");
    }

    int Run(string output)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "findgame.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\"" + (output == null ? "" : " \"" + output + "\"")) { UseShellExecute = false };
        // Lets Windows-style paths with backslashes or a different letter case resolve on a
        // case-sensitive file system.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The LocalMachine hive then lives under _dir/hklm, which is why Reg writes to
        // "hklm/LocalMachine".
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_dir, "hklm");
        // Mono keeps the CurrentUser hive under HOME/.mono/registry, so this moves it into _dir as
        // well.
        psi.EnvironmentVariables["HOME"] = _dir;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void UninstallKeyNamesTheGameFolder()
    {
        string game = Game(Path.Combine(_dir, "Games", "The Bazaar"));
        Reg("hklm/LocalMachine", "SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/Steam App 1617400", "InstallLocation", game);
        string output = Path.Combine(_dir, "found.txt");

        Assert.Equal(0, Run(output));
        byte[] bytes = File.ReadAllBytes(output);
        Assert.Equal(Encoding.Unicode.GetBytes(Path.Combine(game, "TheBazaar.exe")), bytes); // UTF-16LE, no BOM
    }

    [Fact]
    public void SteamLibraryFromLibraryFoldersIsSearched()
    {
        // The first library exists but holds no game, so finding the exe shows the search goes on
        // to the second library.
        string steam = Path.Combine(_dir, "Steam"), first = Path.Combine(_dir, "Lib1"), second = Path.Combine(_dir, "Lib2");
        Directory.CreateDirectory(Path.Combine(first, "steamapps", "common"));
        string game = Game(Path.Combine(second, "steamapps", "common", "The Bazaar"));
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n \"0\"\n {\n  \"path\"\t\t\"" + first + "\"\n }\n \"1\"\n {\n  \"path\"\t\t\"" + second + "\"\n }\n}\n");
        Reg(".mono/registry/CurrentUser", "Software/Valve/Steam", "SteamPath", steam);
        string output = Path.Combine(_dir, "found.txt");

        Assert.Equal(0, Run(output));
        Assert.Equal(Path.Combine(game, "TheBazaar.exe"), File.ReadAllText(output, Encoding.Unicode));
    }

    [Fact]
    public void NothingInstalledExitsOneAndFoundWithoutArgumentExitsZero()
    {
        string output = Path.Combine(_dir, "found.txt");
        // When nothing is found the exit code is 1 and no output file is written.
        Assert.Equal(1, Run(output));
        Assert.False(File.Exists(output));

        Reg("hklm/LocalMachine", "SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/Steam App 1617400", "InstallLocation", Game(Path.Combine(_dir, "Game")));
        // With no output argument a found game still gives exit code 0.
        Assert.Equal(0, Run(null));
    }
}
