using BepInEx.Configuration;
using HarmonyLib;
using LobbyPatches.Features.Menus;
using LobbyPatches.Core;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LobbyPatches.Features.LoadingPlayerList;

/// <summary>
/// Shows the player list on the loading screen while a level is loading.
/// </summary>
/// <remarks>
/// The list is the game's escape menu page, opened while the loading screen is up, with its
/// buttons and decorations hidden so only the player rows remain. The page and the menu cursor
/// get canvases of their own, sorted above their root canvas, so they are drawn on top.
/// While a row updates, the avatar lookup answers null for avatars without a voice chat, and a
/// row holding such an avatar drops it.
/// </remarks>
internal sealed class LoadingPlayerListFeature : Feature {
	/// <summary>
	/// The Harmony patches below reach the feature through this and treat null as no feature, so it
	/// is set before anything else.
	/// </summary>
	public LoadingPlayerListFeature() {
		Instance = this;
	}

	internal static ConfigEntry<bool> OpenAutomatically;
	internal static ConfigEntry<bool> HoldEscToLeave;

	internal static LoadingPlayerListFeature Instance { get; private set; }
	public override string Name => "LoadingPlayerList";

	protected override IEnumerable<Type> PatchTypes => [typeof(EscPatches), typeof(RowVoicePatches)];

	protected override string Description => "Shows the escape menu's player list on the loading screen while a level loads, with the game's cursor free to move: see who is talking, change their volume, and right-click a name (Hear this player, Block). Only the list: the menu's buttons are hidden. Show players / Hide players at the top left opens and closes it; Esc is left to the game, which uses it to leave a lobby stuck loading. Multiplayer only.";

	private const float ButtonWidth = 150;
	private const float ButtonHeight = 30;
	private const float Margin = 10;
	private const float HoldSeconds = 3;

	private static readonly string[] HiddenChildren = ["Panel", "Header", "Menu Element Player Avatar"];

	protected override void BindConfig(ConfigFile config) {
		OpenAutomatically = config.Bind(Name, "OpenAutomatically", true, "Open the list by itself when a level starts loading. Off: click Show players at the top left of the loading screen to open it.");
		HoldEscToLeave = config.Bind(Name, "HoldEscToLeave", true, "After 25 seconds of loading the game leaves the lobby when Esc is pressed (\"stuck in loading\"). On: Esc has to be held for 3 seconds instead, so a stray press doesn't leave. The prompt on the loading screen says so and counts down.");
		// Switching the option off puts the game's own prompt back at once. Nothing happens if the
		// prompt was never changed.
		HoldEscToLeave.SettingChanged += (_, _) => RestoreStuckText();
	}

	private MenuPage _page;
	private bool _loading;
	private bool _opened;
	private bool _buttonShown;
	private bool _shown;
	private bool _toggleRequested;
	/// <summary>
	/// Seconds Esc has been held while stuck. It is 0 when released and -1 once the leave has been
	/// triggered, so one hold leaves only once.
	/// </summary>
	private float _escHeld;
	private string _stuckText;
	private bool _stuckTextChanged;
	private GUIStyle _buttonStyle;
	private readonly List<Canvas> _lifts = [];

	protected override void OnDeactivated() {
		EndLoading();
		RestoreStuckText();
		_escHeld = 0;
	}

	internal override void Update() {
		// Runs before the loading check, so the stuck-loading prompt is handled whether the list
		// is up or not.
		UpdateHoldToLeave();
		if (!IsLoading()) {
			if (_loading) EndLoading();
			return;
		}

		_loading = true;
		var menu = MenuManager.instance;
		if (!menu) return;
		// Renewed every loading frame with a short duration, so it needs no undo and lapses by
		// itself when loading ends.
		if (GameDirector.instance) GameDirector.instance.SetDisableEscMenu(0.2f);

		// _opened limits the automatic open to once per load. After the player hides the list, it
		// stays hidden until EndLoading clears the flag. It never replaces another open page.
		if (!_opened && !menu.currentMenuPage && OpenAutomatically.Value && CanOpenMenu()) {
			_opened = true;
			Open(menu, "by itself");
		}

		// OnGUI only sets the flag. The menu is opened or closed here, once per frame.
		if (_toggleRequested) {
			_toggleRequested = false;
			if (ListShown(menu)) {
				menu.PageCloseAll();
				Plugin.Logger.LogInfo($"[{Name}] Hid the player list with the button.");
			}
			else if (!menu.currentMenuPage && CanOpenMenu()) {
				Open(menu, "with the button");
			}
		}

		UpdateButton(menu);

		var page = menu.currentMenuPage;
		// Any new Esc page seen during loading is trimmed once. The page != _page test keeps it
		// from being redone every frame.
		if (page && page.menuPageIndex == MenuPageIndex.Esc && page != _page) {
			_page = page;
			ShowListOnly(page);
		}

		// Canvases destroyed along with their object are dropped, so the list holds only live
		// ones.
		_lifts.RemoveAll(c => !c);
		// Runs every frame, so a reopened page gets a canvas again. Lift leaves an existing canvas
		// alone.
		if (_page) Lift(_page.gameObject, 1);
		// The cursor goes one above the page.
		if (MenuCursor.instance) Lift(MenuCursor.instance.gameObject, 2);
	}

	private void Open(MenuManager menu, string how) {
		if (menu.PageOpen(MenuPageIndex.Esc)) {
			Plugin.Logger.LogInfo($"[{Name}] Opened the player list on the loading screen {how}.");
		}
	}

	/// <summary>
	/// A page that is still closing counts as hidden, so the button already reads Show players
	/// while it goes.
	/// </summary>
	private bool ListShown(MenuManager menu) => _page && menu.currentMenuPage == _page && _page.currentPageState != MenuPage.PageState.Closing;

	internal bool IsLoadingList(MenuPage page) => IsActive && _loading && page && page == _page;

	internal bool HoldsLeave => IsActive && HoldEscToLeave.Value;

	private void UpdateButton(MenuManager menu) {
		_shown = ListShown(menu);
		// The button shows only when the list is up or no page is open, the menu can be opened,
		// and no overlay window covers it.
		_buttonShown = (_shown || !menu.currentMenuPage) && CanOpenMenu() && !Overlay.WindowOpen;
		// The unlock is short and renewed every frame, so the cursor locks again once the button
		// goes away.
		if (_buttonShown && !_shown && CursorManager.instance) CursorManager.instance.Unlock(0.1f);
		Overlay.Hover(this, _buttonShown && ButtonScreenRect().Contains(ScreenLens.MouseSeen()));
	}

	internal override void OnGUI() {
		if (!_buttonShown) return;
		// Built on the first OnGUI call, because GUI.skin can only be read inside OnGUI.
		_buttonStyle ??= new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
		var cursor = ScreenLens.MouseSeenInGui();
		var old = GUI.matrix;
		var scale = Scale();
		// Drawn in unscaled units, and the cursor is divided by the same scale so clicks line up.
		// At scale 2 the 150×30 button covers 300×60 pixels.
		GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
		try {
			var label = _shown ? "Hide players" : "Show players";
			if (ScreenLens.Button(new Rect(Margin, Margin, ButtonWidth, ButtonHeight), label, _buttonStyle, cursor / scale)) _toggleRequested = true;
		}
		finally {
			// Restored even if drawing throws, so later GUI code is not scaled.
			GUI.matrix = old;
		}
		Overlay.DrawHoverCursor(this, cursor);
	}

	private static float Scale() => Overlay.GuiScale;

	// The button's rect in screen pixels (bottom-left origin), scaled as it is drawn.
	private static Rect ButtonScreenRect() {
		var scale = Scale();
		// Margin plus ButtonHeight turns the GUI's top y of 10 into a bottom-left
		// origin. At scale 2 on a 1080-pixel screen this gives x 20, y 1000, size 300×60.
		return new Rect(Margin * scale, Screen.height - (Margin + ButtonHeight) * scale, ButtonWidth * scale, ButtonHeight * scale);
	}

	private static bool IsLoading() {
		var ui = LoadingUI.instance;
		var director = GameDirector.instance;
		if (!ui || !ui.isActiveAndEnabled || !director || !RunManager.instance || !GameManager.instance) {
			return false;
		}
		var state = director.currentState;
		// Both Load and Start count as loading, but only in multiplayer and never on the menu
		// level.
		return (state == GameDirector.gameState.Load || state == GameDirector.gameState.Start) && (SemiFunc.IsMultiplayer() && !SemiFunc.MenuLevel());
	}

	/// <summary>
	/// Every object the menu page relies on must exist. Until then opening is skipped and tried
	/// again next frame.
	/// </summary>
	private static bool CanOpenMenu() => PlayerController.instance && MenuHolder.instance && HUDCanvas.instance && MenuCursor.instance;

	/// <summary>
	/// Hides the page's buttons and the named decorations; the player rows (sliders) stay.
	/// </summary>
	private static void ShowListOnly(MenuPage page) {
		foreach (Transform child in page.transform) {
			// Rows are kept first, even if one carries a hidden name.
			if (child.GetComponent<MenuSlider>()) continue;

			if (child.GetComponent<MenuButton>() || Array.IndexOf(HiddenChildren, child.name) >= 0) {
				child.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Gives the target its own canvas, sorted `above` its root canvas. A canvas the target already
	/// has is left alone, unless it is one of ours whose override sorting was turned off.
	/// </summary>
	private void Lift(GameObject target, int above) {
		var existing = target.GetComponent<Canvas>();
		if (existing) {
			if (_lifts.Contains(existing) && !existing.overrideSorting) existing.overrideSorting = true;
			return;
		}

		// Sorted against the root canvas above the target.
		var parent = target.transform.parent ? target.transform.parent.GetComponentInParent<Canvas>() : null;
		// With no canvas above the target there is nothing to sort against, so it is left as is.
		if (!parent) return;
		var root = parent.rootCanvas;
		var lift = target.AddComponent<Canvas>();
		lift.overrideSorting = true;
		lift.sortingLayerID = root.sortingLayerID;
		// Example: with a root order of 5, the page gets 6 and the cursor 7.
		lift.sortingOrder = root.sortingOrder + above;
		_lifts.Add(lift);
	}

	private void EndLoading() {
		var menu = MenuManager.instance;
		// Only a page still showing the list is closed. A page the player already closed, or any
		// other page, is left to the game.
		if (_page && menu && menu.currentMenuPage == _page && _page.currentPageState != MenuPage.PageState.Closing) {
			menu.PageCloseAll();
			Plugin.Logger.LogInfo($"[{Name}] Loading finished; closed the player list.");
		}

		foreach (var lift in _lifts) {
			// The canvases are destroyed, not disabled, so the page and cursor fall back to their
			// usual sorting.
			if (lift) UnityEngine.Object.Destroy(lift);
		}
		_lifts.Clear();
		_page = null;
		_loading = false;
		_opened = false;
		_toggleRequested = false;
		_buttonShown = false;
		_shown = false;
		Overlay.Hover(this, false);
	}

	/// <summary>
	/// While the room is stuck loading, Esc has to be held for HoldSeconds before the lobby is
	/// left; the loading screen's prompt says so and counts down.
	/// </summary>
	private void UpdateHoldToLeave() {
		var network = NetworkManager.instance;
		// Any missing object, or a room no longer stuck, resets the count and puts the game's
		// prompt back.
		if (!HoldEscToLeave.Value || !network || !GameDirector.instance || !LoadingUI.instance || !RunManager.instance || !network.StuckInLoading()) {
			_escHeld = 0;
			RestoreStuckText();
			return;
		}

		if (!SemiFunc.InputHold(InputKey.Back)) {
			_escHeld = 0;
		}
		else if (_escHeld >= 0) {
			_escHeld += Time.unscaledDeltaTime;
		}

		if (_escHeld >= HoldSeconds) {
			_escHeld = -1;
			Plugin.Logger.LogInfo($"[{Name}] Esc held for {HoldSeconds} seconds while stuck loading; leaving the lobby.");
			// Called here, outside NetworkManager.Update, so StuckLeave lets this leave through.
			network.TriggerLeavePhotonRoomForcedStuckInLoading();
		}
		SetStuckText();
	}

	private void SetStuckText() {
		var ui = LoadingUI.instance;
		if (!ui || !ui.stuckText) return;

		// Counts down with one decimal: after 1.2 s held it shows 1.8. Before a hold, and at -1,
		// the plain prompt shows.
		var text = _escHeld > 0
			? $"Keep holding [back] to exit to main menu: {Mathf.Max(0, HoldSeconds - _escHeld):0.0}"
			: $"Hold [back] for {HoldSeconds:0} seconds to exit to main menu";
		text = "<color=white>" + SemiFunc.InputDisplayReplaceTags(text, "<color=#FF8500><u><b>", "</b></u></color>") + "</color>";
		// Skipped when unchanged. The second test catches the game having overwritten the text.
		if (text == _stuckText && ui.stuckText.text == text) return;

		_stuckText = text;
		ui.stuckText.text = text;
		_stuckTextChanged = true;
	}

	private void RestoreStuckText() {
		// Only our own change is undone; otherwise the game's text is never touched.
		if (!_stuckTextChanged) return;
		_stuckTextChanged = false;
		_stuckText = null;
		var ui = LoadingUI.instance;
		if (ui && ui.stuckText) ui.StuckTextRefresh();
	}

	[HarmonyPatch]
	private static class EscPatches {
		private static bool _inNetworkUpdate;

		[HarmonyPrefix]
		[HarmonyPatch(typeof(MenuPageEsc), nameof(MenuPageEsc.ButtonEventContinue))]
		private static bool Continue(MenuPageEsc __instance) {
			try {
				// Continue does nothing on the loading list, so the list can't be dismissed that
				// way. Other Esc pages, and any error, run the original.
				return Instance == null || !Instance.IsLoadingList(__instance.menuPage);
			}
			catch (Exception e) {
				Instance?.ReportError("EscPatches.Continue", e);
				return true;
			}
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.Update))]
		private static void NetworkUpdatePrefix() {
			// Marks calls made from inside NetworkManager.Update.
			_inNetworkUpdate = true;
		}

		[HarmonyFinalizer]
		[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.Update))]
		private static Exception NetworkUpdateFinalizer(Exception __exception) {
			// Cleared even when Update throws; the exception passes on unchanged.
			_inNetworkUpdate = false;
			return __exception;
		}

		/// <summary>
		/// While Esc has to be held, the stuck-loading leave that NetworkManager.Update triggers
		/// itself is held back; other callers still leave.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.TriggerLeavePhotonRoomForcedStuckInLoading))]
		private static bool StuckLeave() {
			try {
				// On an error the leave goes ahead.
				return !_inNetworkUpdate || Instance == null || !Instance.HoldsLeave;
			}
			catch (Exception e) {
				Instance?.ReportError("EscPatches.StuckLeave", e);
				return true;
			}
		}
	}

	/// <summary>
	/// Inside MenuSliderPlayerMicGain.Update only (Prefix .. Finalizer), an avatar without a
	/// voice chat is dropped from the row and answered as null by the avatar lookup; everywhere
	/// else the lookup stands.
	/// </summary>
	[HarmonyPatch]
	private static class RowVoicePatches {
		private static bool _inRowUpdate;

		[HarmonyPrefix]
		[HarmonyPatch(typeof(MenuSliderPlayerMicGain), nameof(MenuSliderPlayerMicGain.Update))]
		private static void RowUpdatePrefix(MenuSliderPlayerMicGain __instance) {
			try {
				// While the feature is off the flag stays false, so the lookup postfix changes
				// nothing.
				if (Instance == null || !Instance.IsActive) return;
				_inRowUpdate = true;
				// Cleared before the original Update reads it.
				if (__instance.playerAvatar && !__instance.playerAvatar.voiceChat) __instance.playerAvatar = null;
			}
			catch (Exception e) {
				Instance?.ReportError("RowVoicePatches.Update", e);
			}
		}

		[HarmonyFinalizer]
		[HarmonyPatch(typeof(MenuSliderPlayerMicGain), nameof(MenuSliderPlayerMicGain.Update))]
		private static Exception RowUpdateFinalizer(Exception __exception) {
			// Cleared even when Update throws, so the lookup outside rows is never affected.
			_inRowUpdate = false;
			return __exception;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerAvatarGetFromPhotonPlayer))]
		private static void AvatarLookup(ref PlayerAvatar __result) {
			if (_inRowUpdate && __result && !__result.voiceChat) __result = null;
		}
	}
}
