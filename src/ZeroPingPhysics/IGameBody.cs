namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The game's side of one predicted body: every question <see cref="BodyPrediction"/> asks of
/// Unity and every change it makes there goes through this.
/// </summary>
internal interface IGameBody
{
    bool Alive { get; }
    bool Logging { get; }
    void Log(string message);
    BodyState State { get; }
    BodyState Host { get; }
    string CannotPredictReason { get; }
    bool HeldByRemotePlayer { get; }
    bool HostKinematic { get; }
    bool HostAsleep { get; }
    bool Settled { get; }
    bool Teleported { get; }
    bool FindHolder();
    Grip Grip { get; }
    LocalGates Gates();
    bool CartDisagrees();
    void StartLocal(bool fromNetwork);
    void Carry(in Verdict verdict);
    void RunHostCode(float dt, bool heldLocally);
    void LeakTurn(float dt);
    void Apply(in Correction c, bool springHeld);
    bool Blend(float dt);
    RideStep Ride(float dt);
    string Describe();
}
