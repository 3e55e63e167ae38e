using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Keeps host code that runs locally for a predicted item from sending its RPCs.
/// </summary>
[HarmonyPatch]
internal static class NetworkGuard
{
    /// <summary>
    /// Covers every public RPC and RpcSecure overload of PhotonView.
    /// </summary>
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(PhotonView))
            .Where(m => m.IsPublic && (m.Name == "RPC" || m.Name == "RpcSecure"));

    /// <summary>
    /// Returning false skips the send only while impersonating. Otherwise the RPC goes out as
    /// usual.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix() => !HostEmulationGate.Impersonating;
}
