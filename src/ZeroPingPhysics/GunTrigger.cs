namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Whether a gun's own button should fire immediately, rather than wait for the host.
///
/// A revolver fires locally only when no earlier click is still waiting for the
/// host's answer.
/// </summary>
internal sealed class GunTrigger
{
    /// <summary>How long a click goes on waiting for an answer.</summary>
    internal const double AnswerTimeout = 1.0;

    internal bool Click(double now, in GunState gun)
    {
        if (gun.Revolver.HasValue)
        {
            // Or two clicks in one press would fire twice.
            bool fires     = !gun.Kinematic && !Unanswered(now) && gun.Revolver.GetValueOrDefault().Fires;
            // Every revolver click restarts the wait, including one that did not fire. Clicks less
            // than a second apart keep blocking each other until the host answers.
            _unansweredSince = now;
            return fires;
        }

        return !gun.Kinematic && gun.HasOneShot && gun.Idle && gun.Rounds > 0;
    }

    /// <summary>
    /// Any host answer lets the next click fire at once.
    /// </summary>
    internal void OnHostAnswer() => _unansweredSince = double.NegativeInfinity;

    /// <summary>
    /// A click at 10.0 blocks one at 10.6; one at 11.0 is exactly 1.0 later, not under it, and may
    /// fire.
    /// </summary>
    private bool Unanswered(double now) => now - _unansweredSince < AnswerTimeout;

    private double _unansweredSince = double.NegativeInfinity;
}
