/*
 * Calls each active feature's Update, FixedUpdate, LateUpdate and OnGUI from one hidden object
 * that persists across scene loads. An exception from a feature goes to that feature's
 * ReportError, so it counts only against that feature's error budget. Update runs the shared
 * overlay before the features and the player context menu after them; OnGUI runs the context menu
 * first. RunnerHeartbeat calls EnsureExists after every RunManager.Update, which creates the
 * object when it is first needed and recreates it if it is destroyed.
 */
using HarmonyLib;
using LobbyPatches.Features.Menus;
using System;
using UnityEngine;

namespace LobbyPatches.Core;

/// <summary>
/// Pumps the features' per-frame hooks. Persists across scene loads; created on demand.
/// </summary>
internal sealed class Runner : MonoBehaviour
{
	private static Runner _instance;

	internal static void EnsureExists() {
		if (_instance) return;
		// HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
		var go = new GameObject("LobbyPatches.Runner") { hideFlags = HideFlags.HideAndDontSave };
		DontDestroyOnLoad(go);
		_instance = go.AddComponent<Runner>();
	}

	private void Update() {
		Shared("Overlay.Update", Overlay.Update);
		foreach (var feature in Plugin.Features) {
			if (!feature.IsActive) continue;
			try { feature.Update(); }
			catch (Exception e) { feature.ReportError("Update", e); }
		}
		Shared("PlayerMenu.Update", PlayerContextMenu.Update, PlayerContextMenu.Close);
	}

	private void FixedUpdate() {
		foreach (var feature in Plugin.Features) {
			if (!feature.IsActive) continue;
			try { feature.FixedUpdate(); }
			catch (Exception e) { feature.ReportError("FixedUpdate", e); }
		}
	}

	private void LateUpdate() {
		foreach (var feature in Plugin.Features) {
			if (!feature.IsActive) continue;
			try { feature.LateUpdate(); }
			catch (Exception e) { feature.ReportError("LateUpdate", e); }
		}
	}

	private void OnGUI() {
		Shared("PlayerMenu.OnGUI", PlayerContextMenu.OnGUI, PlayerContextMenu.Close);
		foreach (var feature in Plugin.Features) {
			if (!feature.IsActive) continue;
			try { feature.OnGUI(); }
			catch (Exception e) { feature.ReportError("OnGUI", e); }
		}
	}

	/// <summary>
	/// Runs a hook that belongs to no feature. On an exception it logs under site and then runs
	/// recover, such as closing the context menu. Any error from recover is logged under the same
	/// site.
	/// </summary>
	private static void Shared(string site, Action callback, Action recover = null) {
		try {
			callback();
		}
		catch (Exception e) {
			ErrorLog.Report(site, e);
			try { recover?.Invoke(); }
			catch (Exception cleanup) { ErrorLog.Report(site, cleanup); }
		}
	}
}

[HarmonyPatch]
internal static class RunnerHeartbeat
{
	// Recreates the runner whenever it is missing.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(RunManager), nameof(RunManager.Update))]
	private static void RunManager_Update() {
		try {
			Runner.EnsureExists();
		}
		catch (Exception e) {
			ErrorLog.Report("Runner.Heartbeat", e);
		}
	}
}
