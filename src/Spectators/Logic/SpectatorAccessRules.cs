/*
 * Turns the host's published value into a spectator access level, falling back when it is not an
 * int or not a defined level. Names and hearing each open at a threshold level.
 */
using System;

namespace LobbyPatches.Features.Spectators.Logic;

internal static class SpectatorAccessRules
{
    internal static SpectatorAccess FromHost(object published, SpectatorAccess fallback)
    {
        return published is int value && Enum.IsDefined(typeof(SpectatorAccess), value)
            ? (SpectatorAccess)value
            : fallback;
    }

    internal static bool AllowsNames(SpectatorAccess access)
    {
        // Relies on the enum's numeric order: every level at or above Names also allows names.
        return access >= SpectatorAccess.Names;
    }

    internal static bool AllowsHearing(SpectatorAccess access)
    {
        return access >= SpectatorAccess.Hear;
    }
}
