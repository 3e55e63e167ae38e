/*
 * Sets up the mod's master switch and its features, installs two patch sets on their own, and
 * switches each feature on or off. Awake binds the master switch, fills the feature list, and
 * tries the heartbeat and voice-mute patches in separate try blocks. It then binds and patches
 * each feature, makes sure the runner exists, and refreshes. Changing the master switch clears
 * every feature's errors, refreshes them all, and raises EnabledChanged.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LobbyPatches.Core;

namespace LobbyPatches;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInProcess("REPO.exe")]
public class Plugin : BaseUnityPlugin
{
	internal static ManualLogSource Logger;

	private static readonly List<Feature> FeatureList = new();

	public static ConfigEntry<bool> ModEnabled { get; private set; }

	/// <summary>
	/// False until Awake binds ModEnabled, so a refresh before that point leaves every feature
	/// inactive.
	/// </summary>
	public static bool IsEnabled => ModEnabled != null && ModEnabled.Value;

	public static event System.Action<bool> EnabledChanged;

	public static IReadOnlyList<Feature> Features => FeatureList;

	private void Awake()
	{
		Logger = base.Logger;
		ModEnabled = Config.Bind("General", "Enabled", true,
			"Master switch for LobbyPatches. Disabling it turns off every feature below without restarting the game.");
		// An exception from an EnabledChanged subscriber is reported and does not escape into the
		// config change event.
		ModEnabled.SettingChanged += (_, _) =>
		{
			foreach (Feature feature in FeatureList)
			{
				feature.ResetErrors();
			}

			RefreshFeatures();
			try { EnabledChanged?.Invoke(IsEnabled); } catch (System.Exception e) { ErrorLog.Report("EnabledChanged", e); }
		};

		FeatureList.Add(new LobbyPatches.Features.ZeroPingPhysics.ZeroPingPhysicsFeature());
		FeatureList.Add(new LobbyPatches.Features.Spectators.SpectatorsFeature());
		FeatureList.Add(new LobbyPatches.Features.Security.SecurityFeature());
		FeatureList.Add(new LobbyPatches.Features.HearPlayers.HearPlayersFeature());
		FeatureList.Add(new LobbyPatches.Features.LoadingPlayerList.LoadingPlayerListFeature());

		// Installed on its own, so a failure here does not stop the features below.
		try
		{
			new Harmony(MyPluginInfo.PLUGIN_GUID).CreateClassProcessor(typeof(RunnerHeartbeat)).Patch();
		}
		catch (System.Exception e)
		{
			Logger.LogError($"Could not install the runner heartbeat: {e}");
		}

		try
		{
			// This patch set uses its own Harmony id and its own try block, so a failure is logged
			// and feature setup still goes ahead.
			new Harmony(MyPluginInfo.PLUGIN_GUID + ".VoiceMute").CreateClassProcessor(typeof(LobbyPatches.Features.VoiceMute)).Patch();
		}
		catch (System.Exception e)
		{
			Logger.LogError($"Could not patch voice muting; muting players won't work: {e}");
		}

		// Features are bound and then patched, one at a time, in the order they were added above.
		foreach (Feature feature in FeatureList)
		{
			feature.Bind(Config);
			feature.ApplyPatches();
		}

		Runner.EnsureExists();
		RefreshFeatures();

		Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_NAME} is loaded!");
	}

	internal static void RefreshFeatures()
	{
		Runner.EnsureExists();
		foreach (Feature feature in FeatureList)
		{
			// A feature is active only when both switches are on. If the master switch is off,
			// every feature is inactive whatever its own setting.
			feature.SetActive(IsEnabled && feature.Enabled.Value);
		}
	}
}
