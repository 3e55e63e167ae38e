using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace LobbyPatches.Core;

/// <summary>
/// One independent change. Holds its own config entry; the plugin toggles it on and off.
/// </summary>
public abstract class Feature
{
	/// <summary>A feature that fails this often is assumed broken and switched off.</summary>
	private const int ErrorBudget = 100;

	private Harmony _harmony;
	private bool _patchFailed;
	private bool _tripped;
	private int _errors;

	public abstract string Name { get; }
	protected abstract string Description { get; }
	public ConfigEntry<bool> Enabled { get; private set; }

	public bool IsActive { get; private set; }

	/// <summary>
	/// Raised after the feature has been switched on or off.
	/// </summary>
	public event Action<bool> ActiveChanged;

	protected virtual IEnumerable<Type> PatchTypes => [];

	internal void Bind(ConfigFile config) {
		Enabled = config.Bind(Name, "Enabled", true, Description);
		Enabled.SettingChanged += (_, _) => {
			// Clears a trip before refreshing, so toggling Enabled gives a tripped feature another
			// chance.
			ResetErrors();
			Plugin.RefreshFeatures();
		};
		BindConfig(config);
	}

	/// <summary>Lets a changed setting get another chance after the feature tripped.</summary>
	internal void ResetErrors() {
		_tripped = false;
		_errors = 0;
	}

	protected virtual void BindConfig(ConfigFile config) { }

	internal void ApplyPatches() {
		// One Harmony id per feature, so UnpatchAll(id) removes only this feature's patches.
		_harmony = new Harmony("LobbyPatches." + Name);
		try {
			foreach (var type in PatchTypes) {
				_harmony.CreateClassProcessor(type).Patch();
			}
		}
		catch (Exception e) {
			_patchFailed = true;
			Plugin.Logger.LogError($"[{Name}] Could not patch the game, the feature stays off: {e}");
			try {
				// Undoes any patch types applied before the one that failed.
				_harmony.UnpatchAll(_harmony.Id);
			}
			catch (Exception cleanupError) {
				Plugin.Logger.LogError($"[{Name}] Could not undo partial patches: {cleanupError}");
			}
		}
	}

	internal void SetActive(bool active) {
		// A failed patch or a trip overrides the requested state.
		if (_patchFailed || _tripped) active = false;
		if (active == IsActive) return;
		// Set before the callbacks, so they see the new state. A callback that throws does not
		// undo it.
		IsActive = active;
		try {
			if (active) OnActivated(); else OnDeactivated();
		}
		catch (Exception e) {
			ErrorLog.Report(Name + "." + (active ? "Activate" : "Deactivate"), e);
		}
		Plugin.Logger.LogInfo($"[{Name}] {(active ? "activated" : "deactivated")}");
		try {
			ActiveChanged?.Invoke(active);
		}
		catch (Exception e) {
			ErrorLog.Report(Name + ".ActiveChanged", e);
		}
	}

	/// <summary>Called by the runner for every exception it catches inside this feature.</summary>
	internal void ReportError(string site, Exception exception) {
		ErrorLog.Report(Name + "." + site, exception);
		// Every report counts. The feature trips once, at the 100th error, and the count keeps
		// rising until ResetErrors.
		if (++_errors >= ErrorBudget && !_tripped) {
			_tripped = true;
			Plugin.Logger.LogError($"[{Name}] Too many errors; switching the feature off. Toggle it in the config to try again.");
			SetActive(false);
		}
	}

	protected virtual void OnActivated() { }
	protected virtual void OnDeactivated() { }

	/// <summary>Per-frame work that needs Unity (key events, UI). No-op unless overridden.</summary>
	internal virtual void Update() { }

	/// <summary>Fixed-rate work.</summary>
	internal virtual void FixedUpdate() { }

	/// <summary>After all Update calls.</summary>
	internal virtual void LateUpdate() { }

	/// <summary>Immediate-mode GUI drawing. Only called while an OnGUI event is being processed.</summary>
	internal virtual void OnGUI() { }
}
