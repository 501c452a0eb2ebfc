using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Locates the Steam install of The Bazaar (The Bazaar = 1617400).
// Precedence: Steam registry -> libraryfolders.vdf -> common custom/offline library folders.
// Exit 0 writes the exe path to argv[1] as UTF-16LE without BOM; exit 1 is not found.
static class FindGame
{
  const string AppId = "1617400";
  const string Exe = "TheBazaar.exe";

  static int Main(string[] args)
  {
    string found = null;
    // Any exception during the search counts as not found, so the process exits 1 instead of
    // crashing.
    try { found = Find(); } catch {}
    if (found == null) return 1;
    // With no argument the result is not written, but exit is still 0.
    if (args.Length > 0)
      File.WriteAllText(args[0], found, new UnicodeEncoding(false, false));
    return 0;
  }

  static string Find()
  {
    var candidates = new List<string>();

    // Steam app registry entry for this AppID (primary source).
    foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
      candidates.Add(Reg(RegistryHive.LocalMachine, view,
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + AppId, "InstallLocation"));

    // Steam install roots; libraryfolders.vdf holds every additional library.
    var roots = new List<string>();
    roots.Add(Reg(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Valve\Steam", "SteamPath"));
    roots.Add(Reg(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Valve\Steam", "InstallPath"));
    roots.Add(Reg(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Valve\Steam", "InstallPath"));
    foreach (string root in roots)
    {
      if (string.IsNullOrEmpty(root)) continue;
      candidates.Add(Path.Combine(root, @"steamapps\common\The Bazaar"));
      string vdf = Path.Combine(root, @"steamapps\libraryfolders.vdf");
      if (!File.Exists(vdf)) continue;
      // The vdf escapes backslashes, so a value like "D:\\\\Games" is unescaped to "D:\Games"
      // before combining.
      foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
        candidates.Add(Path.Combine(m.Groups[1].Value.Replace(@"\\", @"\"),
                                    @"steamapps\common\The Bazaar"));
    }

    // Common custom/offline library and Steam roots on fixed drives.
    foreach (DriveInfo d in DriveInfo.GetDrives())
    {
      if (d.DriveType != DriveType.Fixed) continue;
      // Drive names such as "C:\" already end in a backslash, so plain concatenation is used.
      string root = d.Name;
      candidates.Add(root + @"SteamLibrary\steamapps\common\The Bazaar");
      candidates.Add(root + @"Steam\steamapps\common\The Bazaar");
      candidates.Add(root + @"Games\Steam\steamapps\common\The Bazaar");
      candidates.Add(root + @"Program Files (x86)\Steam\steamapps\common\The Bazaar");
    }

    // First candidate holding TheBazaar.exe wins.
    foreach (string c in candidates)
    {
      if (string.IsNullOrEmpty(c)) continue;
      // Turns forward slashes and trailing separators into one form, e.g. "C:/Steam/x/" becomes
      // "C:\Steam\x".
      string dir = c.Replace('/', '\\').TrimEnd('\\');
      if (File.Exists(Path.Combine(dir, Exe))) return Path.GetFullPath(Path.Combine(dir, Exe));
    }
    return null;
  }

  /// <summary>
  /// Returns null when the key or value is missing, the value is not a string, or access throws.
  /// </summary>
  static string Reg(RegistryHive hive, RegistryView view, string key, string name)
  {
    try
    {
      using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
      using (RegistryKey sub = baseKey.OpenSubKey(key))
        return sub == null ? null : sub.GetValue(name) as string;
    }
    catch { return null; }
  }
}
