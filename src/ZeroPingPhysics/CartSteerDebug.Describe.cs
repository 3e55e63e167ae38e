using System.Collections.Generic;

// CartSteerDebug's part of a predicted cart's debug line, written on each host state.
namespace LobbyPatches.Features.ZeroPingPhysics
{
    internal sealed partial class CartSteerDebug
    {
        /// <summary>
        /// The ", …" fragment: our mode, the wheels, what the steers left and lost since the last
        /// line, what pushed the cart, and how our copy and the host's follow the puller.
        /// </summary>
        internal string Describe(PhysGrabObjectGrabArea handle, CartModeKind ours, in BodyState host,
            double hostTime, double hostDelay)
        {
            // The wheel counts run since the prediction began; the first step set their baseline.
            string text = $", mode {ours}, wheels {(OffTheGround ? "off" : "on")} the ground " +
                $"(off {_offSteps} of {_groundSteps} steps, {_groundSwitches} switches)";

            // Averages per steer: 3 steers leaving 6 m/s in all read as 2.00 m/s.
            if (_steps > 0)
            {
                text += $", steer: {_steps} steers left {_leftAt / _steps:F2} m/s, " +
                    $"found {_foundAt / _steps:F2} m/s at the next, lost {_lost / _steps:F2} m/s, " +
                    $"corrected {_corrected:+0.00;-0.00} m/s along it";
            }

            if (_pushes.Count > 0)
            {
                string pushes = null;
                foreach (KeyValuePair<string, float> push in _pushes)
                {
                    pushes = (pushes == null ? "" : pushes + ", ") + $"{push.Key} {push.Value:F2} m/s";
                }
                text += ", pushed by " + pushes;
            }

            text += Velocities(host.Velocity) + Beam(in host, hostTime, hostDelay) + Steer(handle)
                + HostFollows(handle, host.Position, host.Velocity) + StandingPlayers();

            // The steer sums and pushes start again, so the next line covers only the steps since
            // this one.
            _steps = 0;
            _leftAt = 0f;
            _foundAt = 0f;
            _lost = 0f;
            _corrected = 0f;
            _pushes.Clear();
            return text;
        }
    }
}
