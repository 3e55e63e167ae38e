using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>Everything one predicted cart is carrying: the mass it stands on, foothold included,
/// and the crates walking on its top.</summary>
internal sealed class CartCargo
{
	/// <summary>
	/// To board, the host's item centre must be within 2 cm of the cart's inner box.
	/// </summary>
	internal const float EnterMargin = 0.02f;

	/// <summary>Deliberately roomier than <see cref="EnterMargin"/>, so a rider near the
	/// boundary does not flicker between ride and fall every few ticks.</summary>
	internal const float ExitMargin = 0.15f;

	private readonly PredictedBody _cart;

	/// <summary>Looked up once, then reused every tick.</summary>
	private UnityEngine.BoxCollider _box;

	/// <summary>The weight pressed on the cart since the last <see cref="Describe"/>, summed by
	/// <see cref="OnWeight"/>.</summary>
	private float _weight;

	/// <summary>
	/// This counts Board calls since the last Describe, and Describe divides _weight by it. For
	/// example, 3 calls summing 300 N report 100 N.
	/// </summary>
	private int _weightSteps;
	private readonly CartFooting _footing;

	/// <summary>
	/// The cart's mass without riders. It is re-read whenever the body's mass differs from the last
	/// value written here.
	/// </summary>
	private float _ownMass;
	/// <summary>
	/// The last mass written by SetMass: own mass plus the riders' mass when that is added.
	/// </summary>
	private float _appliedMass;
	/// <summary>
	/// The riders' mass now added to the cart. It is 0 while they press on the floor instead.
	/// </summary>
	private float _ridersOnMass;
	/// <summary>
	/// The mass of all live riders, whether or not it is added to the cart.
	/// </summary>
	private float _riders;

	private float _springLift;
	private bool _inSpring;
	/// <summary>
	/// The inertia tensor at the cart's own mass, taken at SpringEnter to scale torques at
	/// SpringExit.
	/// </summary>
	private Vector3 _inertiaOwn;

	/// <summary>A spring from an earlier step is not this step's beam; it is read once and expires.</summary>
	private const float SpringFresh = 0.03f;

	private readonly System.Collections.Generic.List<CargoRide> _rides = new();
	private string _load = "";

	private float _springLiftTime = float.MinValue;

	/// <summary>The riders' forces over this step's spring, held until the spring ends and then
	/// applied at the cart's full mass. Each carries the point it was applied at.</summary>
	private readonly System.Collections.Generic.List<(Vector3 force, Vector3 position, ForceMode mode)> _pulls
		= new();

	internal CartCargo(PredictedBody cart)
	{
		_cart = cart;
		// An existing CartFooting is reused, so only one records contacts for this body.
		_footing = cart.Rb.GetComponent<CartFooting>();
		if (!_footing)
		{
			_footing = cart.Rb.gameObject.AddComponent<CartFooting>();
		}
	}

	/// <summary>True while no upward-facing contact has been seen under the cart recently.</summary>
	internal bool OffTheGround =>
		!_footing || !_footing.Standing;

	/// <summary>True when the riders press on the floor rather than add to the cart's mass.</summary>
	internal bool PressedOnFloor =>
		_ridersOnMass <= 0f;

	internal PredictedBody Cart => _cart;

	internal UnityEngine.BoxCollider Box
	{
		get
		{
			PhysGrabCart cart = _cart.Object != null ? _cart.Object.physGrabCart : null;
			// Retried on each call until the inner collider is found.
			if (_box == null && cart != null && cart.inCart != null)
			{
				_box = cart.inCart.GetComponent<UnityEngine.BoxCollider>();
			}

			return _box;
		}
	}

	internal void Add(CargoRide ride) => _rides.Add(ride);

	internal void Remove(CargoRide ride) => _rides.Remove(ride);

	/// <summary>Starts predicting each item the cart lists whose host position lies in the cart's
	/// inner space.</summary>
	internal void Board()
	{
		if (_cart.Ended || _cart.Object == null)
		{
			return;
		}

		PhysGrabCart cart = _cart.Object.physGrabCart;
		if (cart == null)
		{
			return;
		}

		// Each Board call is one step of the average pressing weight that Describe reports.
		_weightSteps++;
		Load();
		foreach (PhysGrabObject item in cart.itemsInCart)
		{
			if (item != null && item != _cart.Object && MayRide(item) &&
			    Prediction.Get(item) == null &&
			    item.photonTransformView != null && item.rb != null &&
			    HostHas(item.photonTransformView, item.rb, EnterMargin))
			{
				// The item is predicted one level deeper than the cart that carries it.
				Prediction.Begin(item, _cart.Depth + 1, 0.75f, true);
			}
		}
	}

	/// <summary>Decides whether the riders' mass is added to the cart's own.</summary>
	private void Load()
	{
		Rigidbody crb = _cart.Rb;
		// A mass other than the one last written was set elsewhere and becomes the new own mass.
		// For example, applied 30 (20 own plus 10 riders) but read 25 makes the own mass 25.
		if (!Mathf.Approximately(crb.mass, _appliedMass))
		{
			_ownMass = crb.mass;
		}

		float riders = 0f;
		// Riders count only on a local, non-kinematic cart. Otherwise the cart goes back to its
		// own mass.
		if (_cart.IsLocal && !crb.isKinematic)
		{
			foreach (CargoRide ride in _rides)
			{
				if (!ride.Item.Ended && ride.Item.Alive)
				{
					riders += ride.Item.Rb.mass;
				}
			}
		}

		_riders = riders;

		// SpringLift reads 0 once it is older than SpringFresh. With a 0.02 s fixed step, a lift
		// from one step back still counts, and one from two steps back does not.
		float lift = SpringLift;
		bool standing = _footing && _footing.Standing;
		// Gravity's y is negated to a positive magnitude, so -9.81 is passed as 9.81.
		_ridersOnMass = RiderLoad.OnCartMass(riders, _ownMass, standing, lift, -UnityEngine.Physics.gravity.y)
			? riders
			: 0f;
		// This text is used only by Describe.
		_load = riders <= 0f ? ""
			: _ridersOnMass <= 0f ? "riders press on its floor"
			: standing ? "riders on its mass (the beam lifts it all)"
			: "riders on its mass (in the air)";
		SetMass(_ownMass + _ridersOnMass);
	}

	/// <summary>The vertical spring force collected on this cart, while it is fresh.</summary>
	internal float SpringLift =>
		UnityEngine.Time.fixedTime - _springLiftTime <= SpringFresh ? _springLift : 0f;

	/// <summary>The weight of the cart and its riders at their own masses.</summary>
	internal float Weight => (_ownMass + _riders) * -UnityEngine.Physics.gravity.y;

	private void SetMass(float mass)
	{
		_appliedMass = mass;
		Rigidbody crb = _cart.Rb;
		// Write only on change.
		if (crb && !Mathf.Approximately(crb.mass, mass))
		{
			crb.mass = mass;
		}
	}

	/// <summary>The cart was handed back to the host: the riders' mass comes off it, unless its
	/// mass was changed since it was last set here.</summary>
	internal void HandBack()
	{
		_ridersOnMass = 0f;
		// The mass is left alone if something else changed it since the last SetMass.
		if (_cart.Rb != null && Mathf.Approximately(_cart.Rb.mass, _appliedMass))
		{
			SetMass(_ownMass);
		}
	}

	/// <summary>Starts this step's spring: while the riders ride on the cart's mass, the cart
	/// carries only its own mass until <see cref="SpringExit"/>.</summary>
	internal void SpringEnter()
	{
		_inSpring = true;
		_pulls.Clear();
		// The lift is cleared only on a new fixed step, so spring entries within one step keep
		// adding to it.
		if (_springLiftTime != UnityEngine.Time.fixedTime)
		{
			_springLift = 0f;
		}

		if (_ridersOnMass <= 0f)
		{
			return;
		}

		// This writes directly rather than through SetMass, so _appliedMass still holds the full
		// mass for SpringExit.
		_cart.Rb.mass = _ownMass;
		// It is read after the mass write, so this is the tensor at the cart's own mass.
		_inertiaOwn = _cart.Rb.inertiaTensor;
	}

	/// <summary>Claims a force while the spring is on, to apply it at <see cref="SpringExit"/>.
	/// True when claimed.</summary>
	internal bool TakeSpring(Vector3 force, Vector3 position, ForceMode mode)
	{
		if (!_inSpring)
		{
			return false;
		}

		// Only continuous forces add to the lift. Other modes are claimed but not summed.
		if (mode == ForceMode.Force)
		{
			// The lift is summed even when the force is not claimed below, so Load can always read
			// it.
			_springLift += force.y;
			_springLiftTime = UnityEngine.Time.fixedTime;
		}

		// Unclaimed, the force is left to the caller, since the cart already carries only its own
		// mass.
		if (_ridersOnMass <= 0f)
		{
			return false;
		}

		_pulls.Add((force, position, mode));
		return true;
	}

	/// <summary>Ends the spring: the cart carries the riders' mass again, and the claimed forces
	/// are applied, scaled for that mass, with their torque scaled by the change in inertia.</summary>
	internal void SpringExit()
	{
		_inSpring = false;
		if (_ridersOnMass <= 0f || !_cart.Rb)
		{
			return;
		}

		Rigidbody crb = _cart.Rb;
		crb.mass = _appliedMass;
		Vector3 inertiaWith = crb.inertiaTensor;
		// Torques scale by the ratio of tensor magnitudes. For example, 2 without riders and 3
		// with them gives ×1.5. A zero tensor gives 1.
		float scale = _inertiaOwn.sqrMagnitude > 0f
			? inertiaWith.magnitude / _inertiaOwn.magnitude
			: 1f;
		foreach ((Vector3 force, Vector3 position, ForceMode mode) in _pulls)
		{
			crb.AddForce(RiderLoad.SpringForce(force, _ownMass, _ridersOnMass), mode);
			// The torque uses the original force about the full-mass centre, while AddForce gets
			// the force rescaled for the added mass.
			crb.AddTorque(Vector3.Cross(position - crb.worldCenterOfMass, force) * scale, mode);
		}

		_pulls.Clear();
	}

	/// <summary>
	/// Carts, grabbed objects and players that cannot be predicted never ride.
	/// </summary>
	internal static bool MayRide(PhysGrabObject o) =>
		!o.isCart && o.playerGrabbing.Count == 0 &&
		(!o.isPlayer || Prediction.CanPredictPlayer(o));

	/// <summary>The first predicted cart whose host state holds the item, with a roomier margin
	/// for <paramref name="current"/>.</summary>
	internal static PredictedBody FindCartFor(PredictedBody item, PredictedBody current)
	{
		if (!MayRide(item.Object))
		{
			return null;
		}

		foreach (PredictedBody cart in Prediction.All)
		{
			if (cart == item || cart.Cargo == null || cart.Ended || !cart.Alive)
			{
				continue;
			}

			// The cart the item already rides on gets the roomier margin, so it does not switch
			// carts at the edge.
			if (cart.Cargo.HostHas(item.View, item.Rb, CargoGeometry.Margin(cart == current)))
			{
				return cart;
			}
		}

		return null;
	}

	internal string Describe()
	{
		int n = 0;
		float mass = 0f;
		float off = 0f;
		string tumbling = null;
		foreach (CargoRide ride in _rides)
		{
			if (!ride.Item.Ended && ride.Item.Alive)
			{
				n++;
				mass += ride.Item.Rb.mass;
				off = Mathf.Max(off, ride.OffHostSpot);
				PlayerAvatar player = ride.Player;
				if (player)
				{
					tumbling = (tumbling == null ? "" : tumbling + ", ") + player.playerName;
				}
			}
		}

		string text = $"cargo {n} items {mass:F1} kg";
		if (tumbling != null)
		{
			text += " (tumbling players: " + tumbling + ")";
		}

		// How far the riders sit from their host spots, how their load is carried, and how hard
		// they pressed on this cart on average since the last call.
		if (n > 0)
		{
			text += $", riders up to {off:F2} m from their host spots, {_load}, pressing with {(_weightSteps > 0 ? _weight / _weightSteps : 0f):F0} N";
		}

		// The counters are cleared, so the next call averages only the steps since this one.
		_weight = 0f;
		_weightSteps = 0;
		return text;
	}

	/// <summary>Adds a rider's weight dealt onto the cart since the last <see cref="Describe"/>.</summary>
	internal void OnWeight(float newtons)
	{
		_weight += newtons;
	}

	private bool HostHas(PhotonTransformView view, Rigidbody rb, float margin) =>
		HostInCart(view, rb, Box, _cart.View, _cart.Rb, margin);

	private static bool HostInCart(PhotonTransformView view, Rigidbody rb, UnityEngine.BoxCollider box,
		PhotonTransformView cartView, Rigidbody cartRb, float margin)
	{
		// Before the first sync of either the item or the cart, nothing counts as inside.
		if (box == null || cartView == null || cartRb == null ||
		    !view.receivedAny || !cartView.receivedAny)
		{
			return false;
		}

		// This is the host's centre of mass: the received position plus the body's local centre
		// rotated by the received rotation.
		Vector3 pos = view.receivedPosition + view.receivedRotation * rb.centerOfMass;
		pos = CargoGeometry.OnOurCart(pos, cartView.receivedPosition,
			cartView.receivedRotation, cartRb.position, cartRb.rotation);
		// ClosestPoint returns the point itself when it is inside, so the distance is 0 there. The
		// margin is compared squared, so 0.02 m becomes 0.0004.
		return (box.ClosestPoint(pos) - pos).sqrMagnitude <= margin * margin;
	}

	/// <summary>
	/// Overlaps beyond 16 are dropped.
	/// </summary>
	private static readonly Collider[] OverlapBuffer = new Collider[16];

	/// <summary>The cart whose inner space contains this world point.</summary>
	internal static PhysGrabCart CartAt(Vector3 point)
	{
		// This is a 1 cm sphere on all layers, with triggers included in the query.
		int hits = Physics.OverlapSphereNonAlloc(point, 0.01f, OverlapBuffer, ~0,
			QueryTriggerInteraction.Collide);
		for (int i = 0; i < hits; i++)
		{
			Collider collider = OverlapBuffer[i];
			PhysGrabCart cart = collider ? collider.GetComponentInParent<PhysGrabCart>() : null;
			// Only the cart's inner-space collider counts, not its walls or other parts.
			if (cart && cart.inCart == collider.transform)
			{
				return cart;
			}
		}

		return null;
	}

	/// <summary>Our copy's centre is in a cart the host does not have the item in, or the host's
	/// spot is in another, unpredicted cart whose inner space our copy is outside.</summary>
	internal static bool Disagrees(PredictedBody item)
	{
		if (item.Object.isCart)
		{
			return false;
		}

		PhotonTransformView view = item.View;
		Rigidbody rb = item.Rb;
		PhysGrabCart ours = CartAt(rb.worldCenterOfMass);
		if (ours && !HostInCart(view, rb, ours, ExitMargin))
		{
			return true;
		}

		PhysGrabCart host = CartAt(view.receivedPosition + view.receivedRotation * rb.centerOfMass);
		// There is no conflict when the host has the item in no cart, in this same cart, or in a
		// cart that is itself predicted.
		if (!host || host == ours || Prediction.Get(host.physGrabObject) != null)
		{
			return false;
		}

		BoxCollider box = host.inCart != null ? host.inCart.GetComponent<BoxCollider>() : null;
		Vector3 p = rb.worldCenterOfMass;
		// 0.0225 is 0.15 squared (ExitMargin), so our copy must be more than 15 cm outside the
		// host's cart.
		return box != null && (box.ClosestPoint(p) - p).sqrMagnitude > 0.0225f;
	}

	/// <summary>Whether the host state puts the item inside the given cart's inner space.</summary>
	private static bool HostInCart(PhotonTransformView view, Rigidbody rb, PhysGrabCart cart, float margin)
	{
		PhysGrabObject o = cart.physGrabObject;
		BoxCollider box = cart.inCart != null ? cart.inCart.GetComponent<BoxCollider>() : null;
		return o != null && HostInCart(view, rb, box, o.photonTransformView, o.rb, margin);
	}
}
