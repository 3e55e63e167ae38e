using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features.Security
{
    /// <summary>
    /// Removes blocklisted players from lobbies you host, the same way a host removes anyone.
    /// </summary>
    /// <remarks>
    /// Hosting decides who is in a room, which is why nothing a client does about blocking can
    /// keep someone out by itself. This is opt-in: the default only mutes.
    /// </remarks>
    internal sealed class BlocklistEnforcer : IInRoomCallbacks
    {
        /// <summary>
        /// A single instance, so AddCallbackTarget and RemoveCallbackTarget get the same object.
        /// </summary>
        private static readonly BlocklistEnforcer Instance = new BlocklistEnforcer();

        /// <summary>
        /// How long a removal is given to take before trying again.
        /// </summary>
        private const float RetryInterval = 3f;

        private const float ScanInterval = 1f;

        /// <summary>
        /// Maps actor number to the unscaled time of the last BanPlayer call. Actor numbers belong
        /// to one room, so entries for players who have left are pruned on each scan.
        /// </summary>
        private static readonly Dictionary<int, float> BannedAt = new Dictionary<int, float>();
        private static readonly List<int> Gone = new List<int>();

        /// <summary>
        /// Removal only makes sense to the host, and only while the feature is on.
        /// </summary>
        internal static bool Enforcing =>
            SecurityFeature.Instance is SecurityFeature security
            && security.IsActive
            && SecurityFeature.BlocklistEnabled.Value
            && PhotonNetwork.InRoom
            && SemiFunc.IsMasterClient();

        internal static void Start()
        {
            PhotonNetwork.AddCallbackTarget(Instance);
            // Unsubscribing first keeps a repeated Start from subscribing twice.
            Blocklist.Changed -= ScanSoon;
            Blocklist.Changed += ScanSoon;
        }

        internal static void Stop()
        {
            PhotonNetwork.RemoveCallbackTarget(Instance);
            Blocklist.Changed -= ScanSoon;
            BannedAt.Clear();
        }

        /// <summary>
        /// A low-rate scan that covers joins, going host after the fact, and list changes made
        /// while the feature was off. The join callback below makes the common case immediate.
        /// </summary>
        internal static void Update(float deltaTime)
        {
            _scanTimer -= deltaTime;
            if (_scanTimer > 0f)
            {
                return;
            }

            // Limits the scan to at most once per ScanInterval, whatever the frame rate.
            _scanTimer = ScanInterval;

            // Keep remembered names fresh even while the feature is off, so a blocked player
            // shows the name they are currently using rather than whatever it was at the time.
            if (PhotonNetwork.InRoom)
            {
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                {
                    Blocklist.Refresh(player.UserId, player.NickName);
                }
            }

            if (!Enforcing)
            {
                // Forgetting past attempts means that on becoming host again, removal is tried at
                // once instead of waiting out RetryInterval.
                BannedAt.Clear();
                return;
            }

            foreach (Player player in PhotonNetwork.PlayerListOthers)
            {
                Enforce(player);
            }

            // Departed actors are collected first because a Dictionary cannot be changed while its
            // keys are being enumerated.
            Gone.Clear();
            foreach (int actorNumber in BannedAt.Keys)
            {
                if (PhotonNetwork.CurrentRoom.GetPlayer(actorNumber) == null)
                {
                    Gone.Add(actorNumber);
                }
            }

            foreach (int actorNumber in Gone)
            {
                BannedAt.Remove(actorNumber);
            }
        }

        private static float _scanTimer;

        private static void ScanSoon()
        {
            // Zero fails the "> 0" check, so the next Update runs a full scan.
            _scanTimer = 0f;
        }

        private static void Enforce(Player player)
        {
            // The host and the local player are never targeted, and neither is anyone not on the
            // list.
            if (player == null || player.IsLocal || player.IsMasterClient
                || !Blocklist.Contains(player.UserId))
            {
                return;
            }

            Blocklist.Refresh(player.UserId, player.NickName);

            // Skips a player removed less than RetryInterval ago. A removal at t=10.0 is skipped
            // by a scan at 12.5 and retried at 13.0.
            if (BannedAt.TryGetValue(player.ActorNumber, out float since)
                && Time.unscaledTime - since < RetryInterval)
            {
                return;
            }

            if (!NetworkManager.instance)
            {
                return;
            }

            // The time is recorded before the call, so a call that does not take effect is retried
            // only after RetryInterval.
            BannedAt[player.ActorNumber] = Time.unscaledTime;
            Plugin.Logger.LogInfo($"[Security] Removing blocklisted player {player.NickName} ({player.UserId}).");
            NetworkManager.instance.BanPlayer(player);
        }

        private static void Guard(string site, Action action)
        {
            try
            {
                action();
            }
            catch (Exception thrown)
            {
                SecurityFeature.Instance?.ReportError(site, thrown);
            }
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            Guard("Blocklist", () =>
            {
                if (Enforcing)
                {
                    Enforce(newPlayer);
                }
            });
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // A new host may now be this client, so scan on the next Update instead of waiting for
            // the timer.
            ScanSoon();
        }

        // The rest of the callback set carries nothing this feature needs.
        public void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }
    }
}
