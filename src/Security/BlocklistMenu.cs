/*
 * Draws the blocklist screen with Unity's immediate-mode GUI. Update opens and closes the screen
 * from a configured key or Escape. While it is open, OnGUI, which runs for several events each
 * frame, draws a scaled, centred panel. On each Layout event Snapshot copies the lobby's other
 * players and the filtered blocklist into row lists, so the later events of that frame draw the
 * same controls. Buttons never act directly: Defer queues their actions, and OnGUI runs the queue
 * after drawing, where Blocklist.Add, Blocklist.Remove and tab switches happen.
 */
using System;
using System.Collections.Generic;
using LobbyPatches.Features.Menus;
using LobbyPatches.Features.Security.Logic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features.Security
{
    /// <summary>
    /// The blocklist screen: the players in your current lobby, and the list itself.
    /// </summary>
    /// <remarks>
    /// Names here are whatever each player calls themselves, which anyone can set to anything and
    /// several players can share. The stable identity is the Steam ID, which is what is saved and
    /// what all blocking actually keys on; the menu just makes the numbers readable.
    ///
    /// Requests from the buttons are deferred to the end of <see cref="OnGUI"/>, so the layout
    /// and the event passes of one frame always see the same controls.
    /// </remarks>
    internal static class BlocklistMenu
    {
        /// <summary>
        /// Panel size in GUI units before scaling. OnGUI shrinks it on small screens to keep 10
        /// units of margin on each side.
        /// </summary>
        private const float PanelWidth = 700f;
        private const float PanelHeight = 600f;
        private const float Pad = 14f;
        private const float ButtonWidth = 96f;

        /// <summary>
        /// How long the shared overlay mode is left on after closing, in unscaled seconds.
        /// </summary>
        private const float ReleaseDelay = 0.3f;

        /// <summary>
        /// The second name is shown with the unfiltered blocklist count appended, as in "Blocklist
        /// (3)".
        /// </summary>
        private static readonly string[] TabNames = { "In lobby", "Blocklist" };

        private static bool _open;
        /// <summary>
        /// 0 selects the lobby tab; any other value selects the list tab.
        /// </summary>
        private static int _tab;
        private static Vector2 _lobbyScroll;
        private static Vector2 _listScroll;
        /// <summary>
        /// Read by Snapshot, so a new filter applies from the next Layout event.
        /// </summary>
        private static string _filter = "";
        private static string _newId = "";
        private static string _newName = "";
        /// <summary>
        /// Feedback from AddTyped, shown below the tab contents and cleared whenever the menu
        /// opens.
        /// </summary>
        private static string _message = "";

        /// <summary>
        /// EnsureStyles builds these inside OnGUI because they copy styles from GUI.skin.
        /// </summary>
        private static GUIStyle _panel, _title, _dim, _name, _hint, _history;
        private static Texture2D _panelTexture;

        private static readonly List<LobbyRow> LobbyRows = new List<LobbyRow>();
        private static readonly List<BlockedPlayer> ListRows = new List<BlockedPlayer>();
        /// <summary>
        /// Counts all entries before filtering. It feeds the tab label and tells an empty list
        /// apart from a filter with no matches.
        /// </summary>
        private static int _listTotal;
        private static readonly List<Action> Deferred = new List<Action>();

        /// <summary>
        /// One row of the "in lobby" tab, snapshotted so every pass of a frame draws the same rows.
        /// </summary>
        private readonly struct LobbyRow
        {
            internal readonly string UserId;
            internal readonly string Name;
            internal readonly bool IsHost;
            internal readonly bool Blocked;

            internal LobbyRow(Player player)
            {
                // A null ID becomes empty, which disables the row's Block button and shows "can't
                // be identified".
                UserId = player.UserId ?? "";
                Name = string.IsNullOrEmpty(player.NickName) ? "(no name)" : player.NickName;
                IsHost = player.IsMasterClient;
                Blocked = Blocklist.Contains(player.UserId);
            }
        }

        internal static bool IsOpen => _open;

        internal static void Open()
        {
            if (_open) return;
            _open = true;
            _message = "";
            // Fills the rows right away, so they exist before the menu's first OnGUI.
            Snapshot();
            Overlay.Opened(typeof(BlocklistMenu));
        }

        internal static void Close()
        {
            if (!_open) return;
            _open = false;
            // Drops any queued button actions so none runs after closing. When Close itself runs
            // from the queue, the queue was already copied and emptied.
            Deferred.Clear();
            Overlay.Closed(typeof(BlocklistMenu), ReleaseDelay);
        }

        internal static void Update()
        {
            KeyCode key = SecurityFeature.BlocklistKey.Value;
            // KeyCode.None turns the key off. The key opens the menu only while
            // SemiFunc.NoTextInputsActive returns true, but closes it at any time.
            if (key != KeyCode.None && Input.GetKeyDown(key)
                && (_open || SemiFunc.NoTextInputsActive()))
            {
                if (_open) Close(); else Open();
                // Returning here skips the Escape check in the same frame.
                return;
            }

            if (_open && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        internal static void OnGUI()
        {
            if (!_open) return;

            // Rows are taken once per layout pass, so the events that follow it see the same rows.
            if (Event.current.type == EventType.Layout)
            {
                Snapshot();
            }

            EnsureStyles();

            Matrix4x4 previous = GUI.matrix;
            float scale = Overlay.GuiScale;
            // Everything below is drawn in scaled units. At 1920 by 1080 with scale 1.5 the space
            // is 1280 by 720, so a 700 by 600 panel starts at 290, 60.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                float width = Screen.width / scale;
                float height = Screen.height / scale;

                float w = Mathf.Min(PanelWidth, width - 20f);
                float h = Mathf.Min(PanelHeight, height - 20f);
                Rect panel = new Rect((width - w) / 2f, (height - h) / 2f, w, h);
                GUI.Box(panel, GUIContent.none, _panel);
                GUILayout.BeginArea(new Rect(panel.x + Pad, panel.y + Pad, panel.width - Pad * 2f, panel.height - Pad * 2f));
                DrawContents();
                GUILayout.EndArea();
            }
            finally
            {
                // Restored even if drawing throws, so later GUI code is not drawn at this scale.
                GUI.matrix = previous;
            }

            // Drawn after the panel and with the matrix restored, so the cursor lies on top of it.
            Overlay.DrawCursor(Event.current.mousePosition);

            if (Deferred.Count > 0)
            {
                // Copy and clear before invoking: anything that reopens the menu must be able to add.
                Action[] run = Deferred.ToArray();
                Deferred.Clear();
                foreach (Action action in run)
                {
                    action();
                }
            }
        }

        private static void DrawContents()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Blocklist", _title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(ButtonWidth)))
            {
                Defer(Close);
            }
            GUILayout.EndHorizontal();

            GUILayout.Label(StatusText(), _hint);

            bool mute = GUILayout.Toggle(SecurityFeature.MuteBlocked.Value,
                " Mute blocklisted players' voice and chat (for me)");
            // Each setting is written only when a click changes its toggle, not on every GUI event
            // of the frame.
            if (mute != SecurityFeature.MuteBlocked.Value)
            {
                SecurityFeature.MuteBlocked.Value = mute;
            }

            bool enforce = GUILayout.Toggle(SecurityFeature.BlocklistEnabled.Value,
                " Keep blocklisted players out of my lobby (host only)");
            if (enforce != SecurityFeature.BlocklistEnabled.Value)
            {
                SecurityFeature.BlocklistEnabled.Value = enforce;
            }

            bool addKicked = GUILayout.Toggle(SecurityFeature.BlocklistAddKicked.Value,
                " Add players I kick to the blocklist");
            if (addKicked != SecurityFeature.BlocklistAddKicked.Value)
            {
                SecurityFeature.BlocklistAddKicked.Value = addKicked;
            }

            GUILayout.Space(6f);
            // The tab switch waits for the queue, so every event of this frame still draws the tab
            // its Layout measured.
            int tab = GUILayout.Toolbar(_tab, new[] { TabNames[0], $"{TabNames[1]} ({_listTotal})" }, GUILayout.Height(28f));
            if (tab != _tab)
            {
                Defer(() => _tab = tab);
            }

            GUILayout.Space(4f);

            if (_tab == 0)
            {
                DrawLobbyTab();
            }
            else
            {
                DrawListTab();
            }

            if (_message.Length > 0)
            {
                GUILayout.Label(_message, _hint);
            }
        }

        private static string StatusText()
        {
            bool mute = SecurityFeature.MuteBlocked.Value;
            bool enforce = SecurityFeature.BlocklistEnabled.Value;
            if (!mute && !enforce)
            {
                return "Blocking just keeps the list below. Turn on muting, or hosting enforcement, to make it act.";
            }

            if (mute && !enforce)
            {
                return "Blocklisted players are muted for you. Turn on hosting enforcement to also keep them out of lobbies you host.";
            }

            // The earlier branches leave this as the enforcement-only case. It alone mentions
            // being in a room you do not host.
            if (!mute)
            {
                return PhotonNetwork.InRoom && !SemiFunc.IsMasterClient()
                    ? "Blocklisted players are removed from lobbies you host. You are not the host here."
                    : "Blocklisted players are removed from lobbies you host.";
            }

            return "Blocklisted players are muted for you, and removed from lobbies you host.";
        }

        private static void DrawLobbyTab()
        {
            if (!PhotonNetwork.InRoom)
            {
                GUILayout.Label("You are not in a lobby.", _hint);
                // Flexible space fills the remaining height in place of the scroll view.
                GUILayout.FlexibleSpace();
                return;
            }

            if (LobbyRows.Count == 0)
            {
                // The scroll view below still opens, just with no rows.
                GUILayout.Label("Nobody else is in the lobby.", _hint);
            }

            _lobbyScroll = GUILayout.BeginScrollView(_lobbyScroll, GUILayout.ExpandHeight(true));
            foreach (LobbyRow row in LobbyRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.IsHost ? $"{row.Name} (host)" : row.Name, _name, GUILayout.Width(360f));
                if (row.UserId.Length == 0)
                {
                    GUILayout.Label("can't be identified", _dim);
                }

                GUILayout.FlexibleSpace();

                if (row.Blocked)
                {
                    if (GUILayout.Button("Unblock", GUILayout.Width(ButtonWidth)))
                    {
                        // The ID is copied out of the row, so the queued action carries the value
                        // itself.
                        string id = row.UserId;
                        Defer(() => Blocklist.Remove(id));
                    }
                }
                else
                {
                    bool wasEnabled = GUI.enabled;
                    // Block is greyed out for a row without an ID. GUI.enabled is restored
                    // afterwards so later controls stay usable.
                    GUI.enabled = wasEnabled && row.UserId.Length > 0;
                    if (GUILayout.Button("Block", GUILayout.Width(ButtonWidth)))
                    {
                        string id = row.UserId;
                        string name = row.Name;
                        Defer(() => Blocklist.Add(id, name));
                    }

                    GUI.enabled = wasEnabled;
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
        }

        private static void DrawListTab()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Steam ID", GUILayout.Width(64f));
            // Typed IDs and names are capped at 40 characters.
            _newId = GUILayout.TextField(_newId, 40, GUILayout.Width(190f));
            GUILayout.Label("Name", GUILayout.Width(44f));
            _newName = GUILayout.TextField(_newName, 40, GUILayout.ExpandWidth(true));
            bool wasEnabled = GUI.enabled;
            // Add stays disabled until BlocklistEntries.CleanId leaves some of the typed ID.
            // AddTyped checks again because it runs later from the queue.
            GUI.enabled = wasEnabled && BlocklistEntries.CleanId(_newId).Length > 0;
            if (GUILayout.Button("Add", GUILayout.Width(ButtonWidth)))
            {
                Defer(AddTyped);
            }

            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter", GUILayout.Width(64f));
            _filter = GUILayout.TextField(_filter, 40, GUILayout.Width(190f));
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);

            if (ListRows.Count == 0)
            {
                GUILayout.Label(_listTotal == 0 ? "The blocklist is empty." : "Nobody matches the filter.", _hint);
            }

            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.ExpandHeight(true));
            foreach (BlockedPlayer entry in ListRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(360f));
                GUILayout.Label(entry.Name, _name);
                if (entry.PastNames.Count > 0)
                {
                    // Earlier names of the entry, shown in the smaller wrapping style under the
                    // current name.
                    GUILayout.Label("formerly " + string.Join(", ", entry.PastNames), _history);
                }

                GUILayout.EndVertical();
                GUILayout.Label($"added {entry.AddedText}", _dim);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Remove", GUILayout.Width(ButtonWidth)))
                {
                    string id = entry.UserId;
                    Defer(() => Blocklist.Remove(id));
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
        }

        private static void AddTyped()
        {
            string userId = BlocklistEntries.CleanId(_newId);
            if (userId.Length == 0)
            {
                return;
            }

            // Typing a name is optional; an ID that is in the lobby borrows that player's name so
            // the entry is not left blank until they are next seen.
            string name = _newName;
            if (name.Trim().Length == 0 && PhotonNetwork.InRoom)
            {
                // Searches every player, the local one included. If several share the ID, the last
                // one's name is used.
                foreach (Player player in PhotonNetwork.PlayerList)
                {
                    if (player.UserId == userId)
                    {
                        name = player.NickName;
                    }
                }
            }

            // Blocklist.Add returns false for any result other than a new block, including an
            // entry that only had its name updated, so those cases also show this message. The
            // fields are cleared either way.
            _message = Blocklist.Add(userId, name) ? "" : "That player is already on the blocklist.";
            _newId = "";
            _newName = "";
        }

        private static void Defer(Action action)
        {
            Deferred.Add(action);
        }

        private static void Snapshot()
        {
            LobbyRows.Clear();
            // Only other players are listed, so the local player cannot be blocked from this tab.
            if (PhotonNetwork.InRoom)
            {
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                {
                    LobbyRows.Add(new LobbyRow(player));
                }
            }

            ListRows.Clear();
            IReadOnlyList<BlockedPlayer> entries = Blocklist.All;
            _listTotal = entries.Count;
            foreach (BlockedPlayer entry in entries)
            {
                if (entry.Matches(_filter))
                {
                    ListRows.Add(entry);
                }
            }
        }

        private static void EnsureStyles()
        {
            // Unity's object test fails once the texture has been destroyed, so the styles are
            // rebuilt then as well as on first use.
            if (_panel != null && _panelTexture)
            {
                return;
            }

            // HideAndDontSave keeps the texture from being unloaded with scenes or saved.
            _panelTexture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            // Sets a dark, nearly opaque background with alpha 0.96.
            _panelTexture.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.10f, 0.96f));
            _panelTexture.Apply();

            _panel = new GUIStyle(GUI.skin.box) { normal = { background = _panelTexture } };
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _name = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip };
            _dim = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip };
            _dim.normal.textColor = new Color(0.7f, 0.7f, 0.75f, 1f);
            // Copying _dim keeps its grey text colour, and the style then lets long name histories
            // wrap at a smaller size.
            _history = new GUIStyle(_dim) { clipping = TextClipping.Overflow, wordWrap = true, fontSize = 12 };
            _hint = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _hint.normal.textColor = new Color(0.8f, 0.8f, 0.85f, 1f);
        }
    }
}
