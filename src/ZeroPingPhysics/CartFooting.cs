using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>Whether a cart is standing on something, judged by the upward-facing contacts its
/// collisions report.</summary>
internal sealed class CartFooting : MonoBehaviour
{
	/// <summary>
	/// A normal with y above 0.5 is a surface tilted less than 60° from flat.
	/// </summary>
	private const float MinUp = 0.5f;

	private float _lastStanding = float.MinValue;

	/// <summary>
	/// Standing holds for 1.5 fixed steps after a contact, which is 0.03 s at a 0.02 s step. One
	/// step without contact does not drop it.
	/// </summary>
	internal bool Standing => Time.fixedTime - _lastStanding <= Time.fixedDeltaTime * 1.5f;

	private void OnCollisionEnter(Collision collision) => Record(collision);

	private void OnCollisionStay(Collision collision) => Record(collision);

	private void Record(Collision collision)
	{
		for (int i = 0; i < collision.contactCount; i++)
		{
			if (collision.GetContact(i).normal.y > MinUp)
			{
				_lastStanding = Time.fixedTime;
				// One upward-facing contact is enough.
				return;
			}
		}
	}
}
