using HarmonyLib;

namespace LobbyPatches.Features.Security
{
    /// <summary>
    /// Keeps blocklisted players from being heard or shown in chat, without removing them from
    /// lobbies.
    /// </summary>
    /// <remarks>
    /// This is local only and deliberately not gated on being the host. They stay in the
    /// room; you deafen and silence only your own view of that person.
    /// </remarks>
    [HarmonyPatch]
    internal static class MutePatches
    {
        /// <summary>
        /// Deliberately not tied to hosting, unlike BlocklistEnforcer.Enforcing.
        /// </summary>
        private static bool Active =>
            SecurityFeature.Instance is SecurityFeature security
            && security.IsActive
            && SecurityFeature.MuteBlocked.Value;

        private static bool Mutes(string steamId)
        {
            return Active && Blocklist.Contains(steamId);
        }

        internal static void Register(SecurityFeature feature)
        {
            // Voice muting goes through VoiceMute with the same rule as chat.
            VoiceMute.Register(new VoiceMute.Source
            {
                Feature = feature,
                Mutes = Mutes
            });
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the message is dropped
        /// on this client only.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
        [HarmonyPrefix]
        private static bool ChatMessageSendRPC(PlayerAvatar __instance)
        {
            try
            {
                // The player's own messages always pass, as does everything while muting is off.
                if (!Active || !__instance || __instance.isLocal)
                {
                    return true;
                }

                return !Mutes(VoiceMute.SteamIdOf(__instance));
            }
            catch (System.Exception thrown)
            {
                SecurityFeature.Instance?.ReportError("MuteChat", thrown);
                // On an error the message is let through rather than dropped.
                return true;
            }
        }
    }
}
