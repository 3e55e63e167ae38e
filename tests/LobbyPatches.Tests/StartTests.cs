/*
 * Checks that plugin start-up loads cleanly, activates every feature in a fixed order with a log
 * line each, and only applies patches under the expected Harmony owners, and that the master
 * switch turns every feature off and back on.
 */
using Xunit;

namespace LobbyPatches.Tests;

[Collection("Plugin")]
public sealed class StartTests
{
    private readonly PluginHost _host;

    public StartTests(PluginHost host)
    {
        _host = host;
        host.Reset();
    }

    [Fact]
    public void Start_PatchesAndActivatesEveryFeature_AndMasterSwitchTurnsThemOff()
    {
        Assert.Contains(_host.StartLog, line => line.Contains("Plugin LobbyPatches is loaded!"));
        Assert.DoesNotContain(_host.StartLog, line => line.Contains("Could not"));
        var owners = HarmonyLib.Harmony.GetAllPatchedMethods()
            .SelectMany(method => HarmonyLib.Harmony.GetPatchInfo(method).Owners).ToHashSet();
        // Every Harmony owner found must be one of these four ids, so HearPlayers is not expected
        // among the patch owners.
        Assert.Superset(new[] { "ZeroPingPhysics", "Spectators", "Security", "LoadingPlayerList" }
            .Select(name => "LobbyPatches." + name).ToHashSet(), owners);
        Assert.Equal(
            ["ZeroPingPhysics", "Spectators", "Security", "HearPlayers", "LoadingPlayerList"],
            Plugin.Features.Select(feature => feature.Name));
        foreach (var feature in Plugin.Features)
        {
            Assert.True(feature.IsActive, feature.Name);
            Assert.Contains(_host.StartLog, line => line.Contains($"[{feature.Name}] activated"));
        }

        // The switch is restored in finally so later tests in the collection still start with the
        // mod enabled if an assertion fails.
        Plugin.ModEnabled.Value = false;
        try
        {
            Assert.All(Plugin.Features, feature => Assert.False(feature.IsActive));
        }
        finally
        {
            Plugin.ModEnabled.Value = true;
        }
        Assert.All(Plugin.Features, feature => Assert.True(feature.IsActive));
    }
}
