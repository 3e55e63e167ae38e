using LobbyPatches.Features.Menus;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace LobbyPatches.Features.HearPlayers;

/// <summary>
/// The set of players HearPlayersFeature mutes everyone else for, and the overlay offering
/// to hear everyone again. Client-wide, never sent.
/// </summary>
internal static class HearList {
	private const float ButtonWidth = 150;
	private const float ButtonHeight = 30;
	private const float Margin = 10;

	/// <summary>
	/// Holds Photon UserIds. Null or empty ids are never stored, so such a player is muted whenever
	/// anyone is heard.
	/// </summary>
	private static readonly HashSet<string> Heard = [];

	internal static bool Any => Heard.Count > 0;

	internal static bool Contains(string userId) => !string.IsNullOrEmpty(userId) && Heard.Contains(userId);

	/// <summary>
	/// False for a heard player. With nothing heard, nobody is muted.
	/// </summary>
	internal static bool Mutes(string userId) => Heard.Count > 0 && !Contains(userId);

	internal static bool Add(string userId) => !string.IsNullOrEmpty(userId) && Heard.Add(userId);

	internal static bool Remove(string userId) => !string.IsNullOrEmpty(userId) && Heard.Remove(userId);

	internal static void Clear() {
		if (Heard.Count == 0) return;
		Heard.Clear();
		Plugin.Logger.LogInfo("[HearPlayers] Hearing all players again.");
	}

	/// <summary>
	/// Outside a room nothing is kept: the next lobby starts with everyone heard.
	/// </summary>
	internal static void Update() {
		if (!PhotonNetwork.InRoom) Clear();
		// Computed in Update and read by OnGUI, so the drawing and the hover agree within a frame.
		_clickable = Any && CursorFree();
		Overlay.Hover(typeof(HearList), _clickable && ScreenRect().Contains(ScreenLens.MouseSeen()));
	}

	private static bool _clickable;
	private static GUIStyle _button;
	private static GUIStyle _note;
	private static readonly Color NoteColor = new(1, 1, 1, 0.6f);

	internal static void OnGUI() {
		if (!Any) return;
		EnsureStyles();

		var cursor = ScreenLens.MouseSeenInGui();
		var old = GUI.matrix;
		var scale = Scale();
		GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
		try {
			// Right-aligned in unscaled units. At scale 2 on a 1920-wide screen: 960 - 150 - 10 =
			// 800, drawn at 1600–1900 pixels.
			var rect = new Rect(Screen.width / scale - ButtonWidth - Margin, Margin, ButtonWidth, ButtonHeight);
			if (!_clickable) {
				// While the cursor can't be used, a plain note keeps the mute state visible.
				GUI.Label(rect, "Hearing selected players", _note);
			}
			else if (ScreenLens.Button(rect, "Hear all players", _button, cursor / scale)) {
				Clear();
			}
		}
		finally {
			GUI.matrix = old;
		}
		Overlay.DrawHoverCursor(typeof(HearList), cursor);
	}

	private static float Scale() => Overlay.GuiScale;

	private static Rect ScreenRect() {
		var scale = Scale();
		var width = ButtonWidth * scale;
		var height = ButtonHeight * scale;
		// ButtonWidth plus Margin gives the same left edge as the drawn button. At
		// scale 2 on 1920×1080 this gives x 1600, y 1000, size 300×60.
		return new Rect(Screen.width - (ButtonWidth + Margin) * scale, Screen.height - Margin * scale - height, width, height);
	}

	/// <summary>
	/// Cursor not locked and a menu open.
	/// </summary>
	private static bool CursorFree() => Cursor.lockState != CursorLockMode.Locked && Overlay.MenuOpen;

	private static void EnsureStyles() {
		// _note is built together with _button, so one check covers both.
		if (_button != null) return;
		_button = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
		_note = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperRight, clipping = TextClipping.Overflow };
		_note.normal.textColor = NoteColor;
	}
}
