using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

internal sealed class CargoRide
{
	internal readonly PredictedBody Item;
	internal readonly PredictedBody Cart;

	private readonly CartCargo _cargo;
	private readonly CargoRiding _riding;

	private readonly IgnoredPairs<Collider> _pairs;
	private readonly PlayerTumble _tumble;
	internal CargoRide(PredictedBody item, PredictedBody cart, IgnoredPairs<Collider> pairs)
	{
		Item = item;
		Cart = cart;
		_cargo = cart.Cargo;
		_pairs = pairs;
		_tumble = item.Object.isPlayer ? item.Object.GetComponent<PlayerTumble>() : null;
		_riding = new CargoRiding(item.Rb.position, item.Rb.rotation,
			cart.Rb.position, cart.Rb.rotation);

		// The rider becomes kinematic, and every solid collider it owns is set to ignore every
		// solid collider of the cart.
		item.Rb.isKinematic = true;
		foreach (Collider itemCollider in item.Object.GetComponentsInChildren<Collider>(true))
		{
			if (!itemCollider || itemCollider.isTrigger)
			{
				continue;
			}

			foreach (Collider cartCollider in cart.Object.GetComponentsInChildren<Collider>(true))
			{
				if (cartCollider && !cartCollider.isTrigger)
				{
					// Pairs are claimed under this ride, so Release(this) in Detach frees exactly
					// these.
					_pairs.Claim(this, itemCollider, cartCollider);
				}
			}
		}

		_cargo.Add(this);
	}

	/// <summary>Releases the ignored collider pairs and removes the rider from the load.</summary>
	internal void Detach()
	{
		// The count returned is of pairs still inside each other, which collide again only once
		// they are apart.
		int stuck = _pairs.Release(this);
		_cargo.Remove(this);
		if (stuck > 0 && ZeroPingPhysicsFeature.DebugLog.Value && Item.Object && Cart.Object)
		{
			LobbyPatches.Core.DebugFile.Write($"[ZeroPingPhysics] {Item.Object.name}: {stuck} collider pairs still inside {Cart.Object.name}; they collide again once apart");
		}
	}

	internal Vector3 CartVelocity =>
		Cart.Alive && !Cart.Rb.isKinematic ? Cart.Rb.linearVelocity : Vector3.zero;

	internal PlayerAvatar Player => _tumble ? _tumble.playerAvatar : null;

	internal float OffHostSpot => _riding.OffHostSpot;

	/// <summary>Places the rider on the cart's predicted pose from the latest host poses of both.</summary>
	internal void Step(float dt)
	{
		// Re-asserted every tick, not once.
		if (!Item.Rb.isKinematic)
		{
			Item.Rb.isKinematic = true;
		}
		PhotonTransformView view = Item.View;
		PhotonTransformView cartView = Cart.View;
		// Both host poses are passed with their server timestamps.
		_riding.OnHostPoses(view.receivedPosition, view.receivedRotation, view.receivedServerTimestamp,
			cartView.receivedPosition, cartView.receivedRotation, cartView.receivedServerTimestamp);

		Rigidbody cartRb = Cart.Rb;
		_riding.Place(cartRb.position, cartRb.rotation, cartRb.linearVelocity, cartRb.angularVelocity, !cartRb.isKinematic,
			dt, out Vector3 position, out Quaternion rotation);
		// MovePosition and MoveRotation move the kinematic rider within the physics step instead
		// of teleporting it.
		Item.Rb.MovePosition(position);
		Item.Rb.MoveRotation(rotation);
		AddWeight();
	}

	/// <summary>Kinematic cargo exerts nothing, so its weight is dealt onto the cart. Player cargo
	/// also carries its <c>customGravity</c>.</summary>
	private void AddWeight()
	{
		Rigidbody cartRb = Cart.Rb;
		// A kinematic cart takes no forces, and a rider without gravity has no weight to deal.
		if (cartRb.isKinematic || !Item.Rb.useGravity || !_cargo.PressedOnFloor)
		{
			// The load already rides on the cart's mass; dealing the weight as well would count it twice.
			return;
		}

		// Deal at the rider's centre, clipped into the cart's inner space.
		Vector3 point = Item.Rb.worldCenterOfMass;
		BoxCollider box = _cargo.Box;
		if (box)
		{
			point = box.ClosestPoint(point);
		}

		// For example, a 10 kg rider under the default gravity deals (0, -98.1, 0) N.
		Vector3 weight = Physics.gravity * Item.Rb.mass;
		// The player's customGravity is added as extra downward pull only while it is not grabbed
		// and no override timer runs.
		if (_tumble && Item.Object.playerGrabbing.Count <= 0 && _tumble.customGravityOverrideTimer <= 0f)
		{
			weight -= Vector3.up * _tumble.customGravity;
		}

		cartRb.AddForceAtPosition(weight, point, ForceMode.Force);
		// Only the magnitude is summed, for the average in Describe.
		_cargo.OnWeight(weight.magnitude);
	}
}
