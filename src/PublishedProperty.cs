/*
 * Publishes one integer custom property for the local Photon player. It remembers the last value
 * it sent and the room it went to, so repeating that value in the same room sends nothing.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace LobbyPatches.Features;

/// <summary>A custom property of the local player, sent only when its value changes within the
/// current room.</summary>
internal sealed class PublishedProperty
{
	private const int NotPublished = int.MinValue;

	private readonly string _key;

	private Room _room;

	private int _published = NotPublished;

	internal PublishedProperty(string key)
	{
		_key = key;
	}

	internal void Publish(int value)
	{
		if (!PhotonNetwork.InRoom)
		{
			Forget();
			return;
		}

		// In a different room nothing counts as sent yet, so the value goes out again.
		if (PhotonNetwork.CurrentRoom != _room)
		{
			_published = NotPublished;
			_room = PhotonNetwork.CurrentRoom;
		}

		if (value == _published)
		{
			return;
		}

		// The value counts as sent only when Photon accepts the call, so a refused send is tried
		// again on the next Publish.
		if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [_key] = value }))
		{
			_published = value;
		}
	}

	internal void Withdraw()
	{
		if (PhotonNetwork.InRoom && _published != NotPublished && PhotonNetwork.CurrentRoom == _room)
		{
			// Sends null for the key, and only in the room where a value was last sent.
			PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [_key] = null });
		}

		Forget();
	}

	internal object Read(Player player)
	{
		object value = null;
		player?.CustomProperties.TryGetValue(_key, out value);
		return value;
	}

	private void Forget()
	{
		_published = NotPublished;
		_room = null;
	}
}
