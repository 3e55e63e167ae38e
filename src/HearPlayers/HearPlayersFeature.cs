using BepInEx.Configuration;
using LobbyPatches.Core;
using LobbyPatches.Features.Menus;
using Photon.Realtime;
using System;

namespace LobbyPatches.Features.HearPlayers;

/// <summary>
/// Right-click a player's name in the escape menu or the lobby to mute everyone else, for
/// you only. Choose it on more players to keep several heard.
/// </summary>
/// <remarks>
/// The muting itself is VoiceMute's; this feature only keeps the list of heard players.
/// Turning a muted player's volume up adds them to the list.
/// </remarks>
internal sealed class HearPlayersFeature : Feature {
	internal static HearPlayersFeature Instance { get; private set; }
	public override string Name => "HearPlayers";

	protected override string Description => "Right-click a player's name in the escape menu or the lobby and choose Hear this player to mute everyone else, for you only. Choose it on more players to hear several. While anyone is heard, the others' voice volume and mic-gain slider are at 0 and their spoken chat is silent, dead players heard through HearSpectators included. Hear all players, at the top right of the screen, puts everyone back at the volume they had; so does leaving the lobby. Turning a muted player's slider up hears them too.";

	public HearPlayersFeature() {
		Instance = this;
		// Both registrations stay for the feature's lifetime. Mutes and Available check IsActive
		// themselves.
		VoiceMute.Register(new VoiceMute.Source {
			Feature = this,
			Mutes = steamId => IsActive && HearList.Mutes(steamId),
			TurnedUp = (player, steamId) => {
				// A player who is already heard is not added again and nothing is logged.
				if (HearList.Add(steamId)) Plugin.Logger.LogInfo($"[{Name}] Hearing {player.NickName} ({steamId}): volume turned up.");
			},
		});
		PlayerContextMenu.Register(new PlayerMenuOption {
			Feature = this,
			Available = () => IsActive,
			Label = player => HearList.Contains(player.UserId) ? "Stop hearing this player" : "Hear this player",
			Chosen = player => OnHearClicked(player),
		});
	}

	internal static event Action<PlayerActionEventArgs> HearClicked;

	protected override void OnActivated() {
		// Removed first, so activating twice never subscribes the handler twice.
		HearClicked -= ToggleHear;
		HearClicked += ToggleHear;
	}

	protected override void OnDeactivated() {
		HearClicked -= ToggleHear;
		// Switching the feature off lets everyone be heard again.
		HearList.Clear();
	}

	internal override void Update() => HearList.Update();

	internal override void OnGUI() => HearList.OnGUI();

	private void ToggleHear(PlayerActionEventArgs e) {
		// A cancelled event, or a player without a UserId, changes nothing.
		if (e.Cancel || string.IsNullOrEmpty(e.Player.UserId)) return;
		if (HearList.Remove(e.Player.UserId)) {
			Plugin.Logger.LogInfo($"[{Name}] Stopped hearing {e.Player.NickName} ({e.Player.UserId}).");
		}
		else if (HearList.Add(e.Player.UserId)) {
			Plugin.Logger.LogInfo($"[{Name}] Hearing {e.Player.NickName} ({e.Player.UserId}); other players are muted.");
		}
	}

	// Raises HearClicked for a remote player; the handlers toggle hearing.
	internal bool OnHearClicked(Photon.Realtime.Player player) {
		// Returns true without raising anything for a null or local player, or while the feature
		// is off.
		if (!IsActive || player == null || player.IsLocal) return true;
		return PlayerActionEventArgs.Raise(HearClicked, player, this, nameof(HearClicked));
	}
}
