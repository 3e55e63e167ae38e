/*
 * Tests the plugin's core: the master switch, per-feature switches, the error budget that turns a
 * failing feature off, undoing a feature's patches when one fails, recreating the Runner, the
 * per-site error log and how PlayerActionEventArgs raises handlers. Every test class in the
 * "Plugin" collection gets the same PluginHost, and each constructor calls Reset before anything
 * else. The exact-count assertions on log lines rely on starting from that reset state. Most
 * checks count log lines with Lines, so the log wording is part of what is tested.
 */
using HarmonyLib;
using LobbyPatches.Core;
using LobbyPatches.Features.HearPlayers;
using LobbyPatches.Features.Menus;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Logger = BepInEx.Logging.Logger;

namespace LobbyPatches.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which these need because Plugin.Features
/// and the switches are static.
/// </summary>
[Collection("Plugin")]
public sealed class CoreTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the reset runs before each one.
    /// </summary>
    public CoreTests(PluginHost host) => host.Reset();

    /// <summary>
    /// Single throws if no feature, or more than one, has the name, so a renamed feature fails here
    /// instead of matching nothing.
    /// </summary>
    private static Feature Named(string name) => Plugin.Features.Single(feature => feature.Name == name);

    /// <summary>
    /// Counts every logged line that contains text as a substring, so the exact counts below also
    /// catch a line logged twice.
    /// </summary>
    private static int Lines(string text) => Logger.Lines.Count(line => line.Contains(text));

    [Fact]
    public void MasterSwitch_TurnsEveryFeatureOffAndOn_AndRaisesEnabledChanged()
    {
        // The handler is kept in a variable so the same delegate can be removed in finally.
        var states = new List<bool>();
        Action<bool> record = states.Add;
        Plugin.EnabledChanged += record;
        try
        {
            // Switching the master off must log one deactivation per feature, not one in total.
            Plugin.ModEnabled.Value = false;
            Assert.All(Plugin.Features, feature => Assert.Equal(1, Lines($"[{feature.Name}] deactivated")));
            Plugin.ModEnabled.Value = true;
            Assert.All(Plugin.Features, feature => Assert.Equal(1, Lines($"[{feature.Name}] activated")));
        }
        finally
        {
            Plugin.EnabledChanged -= record;
            // Restores the master switch even when an assertion above failed, so later tests start
            // with it on.
            Plugin.ModEnabled.Value = true;
        }
        // One event per real change, in order: off, then on.
        Assert.Equal([false, true], states);
        // Assert.All passes on an empty list, so the feature count is checked as well.
        Assert.Equal(5, Plugin.Features.Count);
    }

    [Theory]
    [InlineData("ZeroPingPhysics")]
    [InlineData("Spectators")]
    [InlineData("Security")]
    [InlineData("HearPlayers")]
    [InlineData("LoadingPlayerList")]
    public void FeatureEnabled_SwitchesThatFeatureAlone(string name)
    {
        Feature feature = Named(name);
        var changes = new List<bool>();
        Action<bool> record = changes.Add;
        feature.ActiveChanged += record;
        try
        {
            feature.Enabled.Value = false;
            // Only the switched feature goes inactive and every other one stays active, so Enabled
            // does not reach the master switch.
            Assert.All(Plugin.Features, other => Assert.Equal(other != feature, other.IsActive));
            Assert.Equal(1, Lines($"[{name}] deactivated"));
        }
        finally
        {
            // Switched back on before unsubscribing, so the reactivation is recorded as the second
            // change.
            feature.Enabled.Value = true;
            feature.ActiveChanged -= record;
        }
        Assert.Equal([false, true], changes);
    }

    [Fact]
    public void FeatureThatKeepsThrowing_IsLoggedThriceThenCounted_AndSwitchedOffAtTheHundredth()
    {
        // A HUD canvas without a RectTransform makes the Spectators feature's Update throw every frame.
        var hud = new GameObject("HUD").AddComponent<HUDCanvas>();
        // HUDCanvas.instance is static, so finally clears it to keep the broken canvas out of
        // later tests.
        HUDCanvas.instance = hud;
        Feature spectators = Named("Spectators");
        try
        {
            // 99 frames give 99 errors: three are logged in full, then one "keeps failing" notice,
            // and the feature survives because only the 100th error trips it.
            PluginHost.Frames(99);
            Assert.Equal(3, Lines("[Spectators.Update] System.InvalidCastException"));
            Assert.Equal(1, Lines("[Spectators.Update] keeps failing"));
            Assert.True(spectators.IsActive);
            // The 100th error switches Spectators off with one log line, while HearPlayers stays
            // active.
            PluginHost.Frames();
            Assert.False(spectators.IsActive);
            Assert.Equal(1, Lines("[Spectators] Too many errors; switching the feature off."));
            Assert.True(Named("HearPlayers").IsActive);

            // The master switch resets the count: 99 more errors are borne, the 100th trips it again.
            Plugin.ModEnabled.Value = false;
            Plugin.ModEnabled.Value = true;
            PluginHost.Frames(99);
            Assert.True(spectators.IsActive);
            PluginHost.Frames();
            Assert.False(spectators.IsActive);
        }
        finally
        {
            HUDCanvas.instance = null;
            UnityEngine.Object.Destroy(hud.gameObject);
        }
        // Toggling Enabled after the canvas is gone brings the feature back, so a feature switched
        // off by errors is not latched off.
        spectators.Enabled.Value = false;
        spectators.Enabled.Value = true;
        Assert.True(spectators.IsActive);
    }

    [Fact]
    public void FeatureWhosePatchesFail_StaysOff_WithItsPartialPatchesUndone()
    {
        // ApplyPatches runs before SetActive(true), and MissingMethodPatch names a method
        // RunManager lacks, so activation must be refused.
        var feature = new TestFeature();
        feature.ApplyPatches();
        feature.SetActive(true);

        Assert.False(feature.IsActive);
        Assert.Equal(1, Lines("[Test] Could not patch the game, the feature stays off"));
        // RunManagerPatch applied before the failure, yet the test feature's Harmony id must no
        // longer own a patch on RunManager.Update, while the plugin's own patch stays.
        var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(RunManager), nameof(RunManager.Update))).Owners;
        Assert.DoesNotContain("LobbyPatches.Test", owners);
        Assert.Contains(MyPluginInfo.PLUGIN_GUID, owners);
        // A failed feature leaves the plugin's five features active.
        Assert.All(Plugin.Features, other => Assert.True(other.IsActive));
    }

    [Fact]
    public void DestroyedRunner_IsRecreatedByRunManagerUpdate_AndFeaturesRunAgain()
    {
        // Single also asserts that exactly one Runner existed before it is destroyed.
        UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<Runner>().Single().gameObject);
        // With a player in HearList, the "Hearing all players again" line can only appear if the
        // features run after the Runner is recreated.
        HearList.Add("someone");

        PluginHost.Frames(2);

        Assert.Single(Resources.FindObjectsOfTypeAll<Runner>());
        Assert.Equal(1, Lines("[HearPlayers] Hearing all players again."));
    }

    [Fact]
    public void ErrorLog_LogsThreeInFullThenOneNotice_ForEachSite()
    {
        // Five reports at site A give three full logs and one notice, and the fifth logs nothing;
        // site B keeps its own count and logs in full.
        for (int i = 0; i < 5; i++) ErrorLog.Report("CoreTests.A", new InvalidOperationException("a"));
        ErrorLog.Report("CoreTests.B", new InvalidOperationException("b"));

        Assert.Equal(3, Lines("[CoreTests.A] System.InvalidOperationException"));
        Assert.Equal(1, Lines("[CoreTests.A] keeps failing"));
        Assert.Equal(1, Lines("[CoreTests.B] System.InvalidOperationException"));
    }

    [Fact]
    public void Raise_RunsEveryHandler_ThroughCancelAndThrow_AndReportsTheThrow()
    {
        // The handlers run in order: the first cancels, the second throws and is reported as
        // "[Test.Clicked]" (feature name and action), and the third still runs and sees Cancel
        // true.
        var player = new Player(2, "Bob", "bob-id");
        var seen = new List<bool>();
        Action<PlayerActionEventArgs> handlers = e => e.Cancel = true;
        handlers += e => throw new InvalidOperationException("handler");
        handlers += e => seen.Add(e.Cancel);

        // Raise returns false when the event ends cancelled.
        Assert.False(PlayerActionEventArgs.Raise(handlers, player, new TestFeature(), "Clicked"));
        Assert.Equal([true], seen);
        Assert.Equal(1, Lines("[Test.Clicked] System.InvalidOperationException: handler"));
        // An added handler that clears Cancel makes Raise return true, so the last handler's value
        // decides.
        Assert.True(PlayerActionEventArgs.Raise(handlers + (e => e.Cancel = false), player, new TestFeature(), "Clicked"));
        // A null delegate has no handlers and counts as not cancelled.
        Assert.True(PlayerActionEventArgs.Raise(null, player, new TestFeature(), "Clicked"));
    }

    /// <summary>A feature outside the plugin's five: its second patch type names a method the game lacks.</summary>
    private sealed class TestFeature : Feature
    {
        public override string Name => "Test";
        protected override string Description => "";
        /// <summary>
        /// RunManagerPatch comes first, so it is already applied when MissingMethodPatch fails, and
        /// the test can check that it was undone.
        /// </summary>
        protected override IEnumerable<Type> PatchTypes => [typeof(RunManagerPatch), typeof(MissingMethodPatch)];
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.Update))]
    private static class RunManagerPatch
    {
        /// <summary>
        /// Empty postfix: only its presence among the patch owners matters.
        /// </summary>
        private static void Postfix() { }
    }

    [HarmonyPatch(typeof(RunManager), "NoSuchMethod")]
    private static class MissingMethodPatch
    {
        private static void Postfix() { }
    }
}
