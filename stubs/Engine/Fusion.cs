// Stand-in for Photon Fusion, the game's network library: player references, networked booleans,
// change notices and the network behaviour base class. Nothing goes over a network.
using System;
using UnityEngine;

namespace Fusion
{
    public readonly struct PlayerRef : IEquatable<PlayerRef>
    {
        // Player id plus one, so that the default value is None.
        private readonly int _raw;

        private PlayerRef(int raw) => _raw = raw;

        public static PlayerRef None => default;
        public int PlayerId => _raw - 1;

        public static PlayerRef FromIndex(int playerId) => new PlayerRef(playerId + 1);

        public bool Equals(PlayerRef other) => _raw == other._raw;
        public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
        public override int GetHashCode() => _raw;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a._raw == b._raw;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._raw != b._raw;
        public override string ToString() => _raw == 0 ? "[Player:None]" : $"[Player:{PlayerId}]";
    }

    public readonly struct NetworkBool
    {
        private readonly bool _value;

        public NetworkBool(bool value) => _value = value;

        public static implicit operator bool(NetworkBool b) => b._value;
        public static implicit operator NetworkBool(bool b) => new NetworkBool(b);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Host: true for the local player's objects.</summary>
        public bool HasInputAuthority { get; set; }
    }

    /// <summary>Handed to a networked property's change callback.</summary>
    public sealed class Changed<T> where T : NetworkBehaviour
    {
        public Changed(T behaviour) => Behaviour = behaviour;

        public T Behaviour { get; }
    }
}
