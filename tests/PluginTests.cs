using System.IO;
using System.Threading;
using HarmonyLib;
using TheBazaar;
using Xunit;

/// <summary>The plug-in in the stand-in game, its server address on a loopback port where nothing listens.</summary>
public class PluginTests : GameTest
{
    const string LoginHint = "Ускорение боёв: нажмите F9, чтобы войти через Patreon";

    /// <summary>
    /// Nothing listens on this free port, so every request fails to connect.
    /// </summary>
    public PluginTests() : base(FreePort()) { }

    [Fact]
    public void SetSpeedRunsThroughThePrefixAndIsUnchangedWithoutActivation()
    {
        Start();
        Patches patches = Harmony.GetPatchInfo(typeof(CombatSimHandler).GetMethod("SetSpeed"));
        // This owner id marks the plug-in's own prefix among any others.
        Assert.Contains(patches.Prefixes, p => p.owner == "bazaar.combatspeed");

        Press("speed 2");
        Assert.Equal(2f, GameHost.Game.Speed);
    }

    [Fact]
    public void WithoutTokenTheOverlayAsksToLogInAndUpArrowKeepsTheMultiplier()
    {
        WriteConfig("[General]\nCombatMultiplier = 2.5\n");
        Start();
        RunUntil("[overlay] " + LoginHint);

        Press("UpArrow");
        // Without a token, UpArrow must leave the stored multiplier as it was.
        Assert.Contains("CombatMultiplier = 2.5", File.ReadAllText(ConfigPath));
        Assert.DoesNotContain("ускорение", Output.ToString());
    }

    [Fact]
    public void InvalidTokenIsWarnedAboutAndKeptWhenRefreshCannotConnect()
    {
        WriteConfig("[Activation]\nToken = abc.def\n");
        Start();
        RunUntil("[Warning: Bazaar Combat Speed] Токен не принят: bad");
        RunUntil(LoginHint);

        // About one second of frames gives the refresh time to fail. A failed connection, unlike a
        // refusal, must keep the token.
        for (int i = 0; i < 50; i++) { GameHost.Frame(); Thread.Sleep(20); } // the refresh starts and fails to connect
        Assert.Contains("Token = abc.def", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void HotkeySetToNoneThrowsNothingOutOfUpdate()
    {
        WriteConfig("[Hotkeys]\nLogin = None\n");
        Start();
        // With the hotkey set to None, pressing keys must not raise an exception out of Update.
        Press("UpArrow");
        Press("F9");
        Assert.DoesNotContain("Exception", Output.ToString());
    }
}
