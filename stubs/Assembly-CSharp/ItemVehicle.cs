// Stand-in for the game's ItemVehicle (a body players ride in seats) and ItemCartCannonMain (the
// turret that sits in a cart). The host counts down the seats' grab timers.
using UnityEngine;

public partial class ItemVehicle : MonoBehaviour
{
    public enum State { Idle, Driving, Tumbled }

    public State currentState;
    public PhysGrabObject physGrabObject;
    public VehicleSeat[] seats = new VehicleSeat[0];

    public class VehicleSeat
    {
        public PlayerAvatar seatedPlayer;
        // Runs while someone grabs the seat to get in.
        public float grabbedTimer;
    }

    // The vehicle the player sits in, or null.
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        foreach (ItemVehicle vehicle in FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))
            foreach (VehicleSeat seat in vehicle.seats)
                if (seat != null && seat.seatedPlayer && seat.seatedPlayer == player) return vehicle;
        return null;
    }

    public void FixedUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            foreach (VehicleSeat seat in seats)
                if (seat != null && seat.grabbedTimer > 0f) seat.grabbedTimer -= Time.fixedDeltaTime;
        }
    }
}

public partial class ItemCartCannonMain : MonoBehaviour
{
    public enum States { Idle, Active }

    public States stateCurrent;
}
