using Il2CppSLZ.Marrow;
using UnityEngine;

namespace OpenSling
{
    /// <summary>
    /// The bridge sling state is pushed through in a networked session. Keep it tiny and
    /// append new members only.
    /// </summary>
    public interface ISlingNetwork
    {
        /// <summary>Are we connected to a server?</summary>
        bool InServer { get; }
        /// <summary>Does this gun belong to a networked entity, and are we its owner?</summary>
        bool TryEntity(Gun gun, out ushort id, out bool owner);
        /// <summary>Send a sling's settings.</summary>
        void SendConfig(ushort id, SlingSettings settings);
        /// <summary>Send a sling's rope.</summary>
        void SendRope(ushort id, Vector3[] local);
    }
}
