namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Pauses prediction while the ping stays above a limit, and resumes it once the ping
/// has stayed well below the limit for a while.
/// </summary>
internal sealed class ConnectionGate
{
    internal const float PauseAfter  = 1.5f;
    internal const float ResumeAfter = 3f;
    /// <summary>
    /// With a 200 ms limit, the ping must stay below 150 ms for 3 s before prediction resumes.
    /// </summary>
    internal const float ResumeShare = 0.75f;

    private float _above;
    private float _below;

    internal bool Paused { get; private set; }

    internal void Reset()
    {
        Paused = false;
        _above = 0f;
        _below = 0f;
    }

    /// <summary>Returns true when <see cref="Paused"/> changed. A limit of zero or less turns the gate off.</summary>
    internal bool Update(float dt, int pingMs, int limitMs)
    {
        // Turning the gate off reports a change only if it was paused.
        if (limitMs <= 0)
        {
            bool wasPaused = Paused;
            Reset();
            return wasPaused;
        }

        if (!Paused)
        {
            // Any step at or below the limit restarts the count, so pausing needs 1.5 s
            // continuously above it.
            _above = pingMs > limitMs ? _above + dt : 0f;
            if (_above < PauseAfter) { return false; }

            Paused = true;
            _above = 0f;
            _below = 0f;
            return true;
        }

        // Resuming needs a lower bar than pausing, so a ping near the limit does not toggle the
        // gate.
        _below = pingMs < limitMs * ResumeShare ? _below + dt : 0f;
        if (_below < ResumeAfter) { return false; }

        Paused = false;
        _above = 0f;
        _below = 0f;
        return true;
    }
}
