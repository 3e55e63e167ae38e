using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LobbyPatches.Features.Security.Logic;

namespace LobbyPatches.Features.Security
{
    /// <summary>
    /// The list itself: who is on it, kept in <c>LobbyPatches.blocklist.txt</c> next to the
    /// other LobbyPatches configs.
    /// </summary>
    /// <remarks>
    /// No lifetime limit and no automatic expiry, that is the whole point of blocking someone.
    /// </remarks>
    internal static class Blocklist
    {
        private const string FileName = "LobbyPatches.blocklist.txt";

        private static BlocklistEntries _entries;

        /// <summary>Set when the file is there but could not be read: it then keeps what it holds.</summary>
        private static bool _unreadable;

        /// <summary>Fires after a player is added or removed, so the enforcer scans again on its next update.</summary>
        internal static event Action Changed;

        internal static IReadOnlyList<BlockedPlayer> All => Entries.All;

        internal static int Count => All.Count;

        private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>
        /// Loaded on first use. A missing file gives an empty list.
        /// </summary>
        private static BlocklistEntries Entries => _entries ?? (_entries = Load());

        internal static bool Contains(string userId) => Entries.Contains(userId);

        /// <summary>
        /// Blocks a player. Returns <c>false</c> if they were already there.
        /// </summary>
        internal static bool Add(string userId, string name)
        {
            // Any result other than None changed what is stored, so it is saved. Only Added
            // counts as a new block for the return value and the Changed event.
            BlocklistAdd result = Entries.Add(userId, name, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (result == BlocklistAdd.None)
            {
                return false;
            }

            Save();
            if (result == BlocklistAdd.Added)
            {
                RaiseChanged();
                return true;
            }

            return false;
        }

        /// <summary>Unblocks a player. Returns <c>false</c> if they were not there.</summary>
        internal static bool Remove(string userId)
        {
            if (!Entries.Remove(userId))
            {
                return false;
            }

            Save();
            RaiseChanged();
            return true;
        }

        /// <summary>Keeps a blocked player's display name up to date, saving only when it actually changes.</summary>
        internal static void Refresh(string userId, string name)
        {
            if (Entries.Rename(userId, name))
            {
                Save();
            }
        }

        private static void RaiseChanged()
        {
            try
            {
                // Runs after Save, so a throwing handler cannot stop the change from being kept.
                // The error is logged instead of reaching the caller.
                Changed?.Invoke();
            }
            catch (Exception thrown)
            {
                Core.ErrorLog.Report("Blocklist.Changed", thrown);
            }
        }

        private static BlocklistEntries Load()
        {
            try
            {
                // No file yet means an empty list, not an error.
                if (File.Exists(FilePath))
                {
                    return BlocklistEntries.Parse(File.ReadAllLines(FilePath));
                }
            }
            catch (Exception thrown)
            {
                _unreadable = true;
                Plugin.Logger.LogError($"[Security] Could not read the blocklist from {FilePath}: {thrown}");
            }

            // After a read error this session starts from an empty list, and the file is not overwritten.
            return new BlocklistEntries();
        }

        private static void Save()
        {
            try
            {
                // Rewrites the whole file from memory on every change, unless it could not be read:
                // the players stored in it would be lost.
                if (_unreadable)
                {
                    Plugin.Logger.LogError($"[Security] The blocklist is not saved: {FilePath} could not be read, and keeps its players.");
                    return;
                }

                File.WriteAllLines(FilePath, Entries.Format());
            }
            catch (Exception thrown)
            {
                Plugin.Logger.LogError($"[Security] Could not save the blocklist to {FilePath}: {thrown}");
            }
        }
    }
}
