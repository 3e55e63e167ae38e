using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LobbyPatches.Core;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Simulates the physics objects a client interacts with while it isn't the
/// lobby host, so grabbing, carrying and throwing respond without a network
/// round trip. See Prediction for the simulation itself.
/// </summary>
internal sealed class ZeroPingPhysicsFeature : Feature
{
    public override string Name => "ZeroPingPhysics";
    protected override string Description =>
        "Simulate objects you interact with locally when you are not the host, " +
        "so grabbing, carrying and throwing respond without network delay.";

    /// <summary>
    /// These are assigned in BindConfig, and reading them before that throws.
    /// </summary>
    internal static ConfigEntry<bool> PredictCarts = null!;
    internal static ConfigEntry<bool> PredictTumblingPlayers = null!;
    internal static ConfigEntry<bool> PredictContacts = null!;
    internal static ConfigEntry<bool> TimeGunShots = null!;
    internal static ConfigEntry<bool> ShowServerGhost = null!;
    internal static ConfigEntry<float> GhostOpacity = null!;
    internal static ConfigEntry<bool> DebugLog = null!;
    internal static ConfigEntry<int> MaxPing = null!;

    protected override IEnumerable<Type> PatchTypes =>
    [
        typeof(PredictionPatches),
        typeof(HostLogicPatches),
        typeof(HeldItemPatches),
        typeof(NetworkGuard),
        typeof(EffectPatches),
        typeof(GunShots),
        typeof(HostStrength),
        typeof(CartSteerDebugPatches)
    ];

    /// <summary>
    /// This is static, so the gate's state outlives a single activation. OnActivated resets it.
    /// </summary>
    private static readonly ConnectionGate Connection = new();

    internal static ZeroPingPhysicsFeature Instance { get; private set; } = null!;
    internal static bool ShouldPredict { get; private set; }

    /// <summary>
    /// Instance is the most recently constructed feature.
    /// </summary>
    public ZeroPingPhysicsFeature() => Instance = this;

    protected override void BindConfig(ConfigFile config)
    {
        PredictCarts = config.Bind(Name, "PredictCarts", true,
            "Also predict carts. Runs the cart's steering locally while you pull it by the handle, so it follows you without delay.");

        PredictTumblingPlayers = config.Bind(Name, "PredictTumblingPlayers", true,
            "Also predict tumbling players you grab, carry or throw.");

        PredictContacts = config.Bind(Name, "PredictContacts", true,
            "Also predict objects that something you're predicting, or your own body, bumps into.");

        TimeGunShots = config.Bind(Name, "TimeGunShots", true,
            "Hold back the trigger of a gun you're holding just long enough that the host fires it where your gun pointed when you clicked. Without it, the host fires where its copy of your gun is, which trails yours while you turn.");

        ShowServerGhost = config.Bind(Name, "ShowServerGhost", false,
            "Draw a translucent copy of each predicted object where the host currently has it.");

        GhostOpacity = config.Bind(Name, "ServerGhostOpacity", 0.05f,
            new ConfigDescription("Opacity of the server ghost (0 = invisible, 1 = solid).",
                new AcceptableValueRange<float>(0f, 1f)));

        DebugLog = config.Bind(Name, "DebugLog", false,
            "Write every correction from the host for predicted objects to BepInEx/LobbyPatches-debug.log " +
            "(its own file, independent of BepInEx log levels). Noisy; for diagnosing prediction problems.");

        MaxPing = config.Bind(Name, "MaxPing", 400, new ConfigDescription(
            "Pause prediction while your ping stays above this many milliseconds, and hand everything back " +
            "to the host until it has stayed below three quarters of it for a few seconds. Above it the host " +
            "runs too far behind to predict against, and held objects jerk around. 0 never pauses.",
            new AcceptableValueRange<int>(0, 5000),
            new ConfigurationManagerAttributes { Browsable = false }));
    }

    protected override void OnActivated()
    {
        // A pause left over from an earlier activation doesn't carry into this one.
        Connection.Reset();
        RefreshShouldPredict();
    }

    protected override void OnDeactivated()
    {
        // Hands every predicted object back to the host the moment the feature stops.
        ShouldPredict = false;
        Prediction.Stop();
    }

    internal override void Update()
    {
        // The gate updates first, so the refresh below sees this frame's Paused state.
        UpdateConnection();
        RefreshShouldPredict();
        GunShots.Tick();
    }

    /// <summary>
    /// Watches your ping against MaxPing and logs when the gate pauses or
    /// resumes prediction. Off whenever there's nothing to pause: outside a
    /// room, or as the host.
    /// </summary>
    private static void UpdateConnection()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
        {
            // The gate is cleared outside a room and as host, so joining someone else's room
            // starts with prediction unpaused.
            Connection.Reset();
            return;
        }

        var ping = PhotonNetwork.GetPing();
        var threshold = MaxPing.Value;

        // Messages are only logged when Update returns true, using the Paused state it holds at
        // that moment.
        if (!Connection.Update(Time.unscaledDeltaTime, ping, threshold))
            return;

        var message = Connection.Paused
            ? $"Paused: ping {ping} ms has stayed above {threshold} ms; the host runs too far behind to predict against. Objects are host-driven until it recovers."
            : $"Resumed: ping {ping} ms is back below {(int)(threshold * ConnectionGate.ResumeShare)} ms.";

        Plugin.Logger.LogInfo($"[ZeroPingPhysics] {message}");

        // So it shows up alongside the corrections in LobbyPatches-debug.log,
        // whatever the BepInEx log levels are.
        if (DebugLog.Value)
            DebugFile.Write($"[ZeroPingPhysics] {message}");
    }

    internal override void FixedUpdate()
    {
        // This refresh runs before FixedTick, so the physics step uses the current state. Start or
        // Stop runs on every refresh, not only when ShouldPredict changes.
        RefreshShouldPredict();
        Prediction.FixedTick();

        if (ShouldPredict && DebugLog.Value)
            CartLiftDebug.Sample(Time.fixedDeltaTime);
    }

    internal override void LateUpdate()
    {
        Prediction.LateTick();
    }

    /// <summary>
    /// ShouldPredict is true whenever the feature is active, we're in a
    /// multiplayer room, not the host, and the connection gate isn't paused.
    /// Refreshed from both Update and FixedUpdate.
    /// </summary>
    private void RefreshShouldPredict()
    {
        // Short-circuit order keeps IsMultiplayer from running without a GameManager instance.
        ShouldPredict = IsActive &&
                        GameManager.instance &&
                        SemiFunc.IsMultiplayer() &&
                        PhotonNetwork.InRoom &&
                        !PhotonNetwork.IsMasterClient &&
                        !Connection.Paused;

        if (ShouldPredict)
            Prediction.Start();
        else
            Prediction.Stop();
    }
}
