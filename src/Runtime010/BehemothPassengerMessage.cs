/*
 * Carries one board or leave change as two ids, a seat index and an exit point; the server applies
 * it locally and then sends it to clients, which apply it on receipt.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010;

/// <summary>Board/leave state applied by the server and relayed to clients.</summary>
public sealed class BehemothPassengerMessage : INetMessage
{
    internal uint Tank, Rider;
    internal int Seat;
    internal Vector3 Exit;
    public void Serialize(NetworkWriter w) { w.Write(Tank); w.Write(Rider); w.Write(Seat); w.Write(Exit); }
    /// <summary>
    /// Fields must be read in the same order and types that Serialize writes them.
    /// </summary>
    public void Deserialize(NetworkReader r) { Tank = r.ReadUInt32(); Rider = r.ReadUInt32(); Seat = r.ReadInt32(); Exit = r.ReadVector3(); }
    /// <summary>
    /// Only non-server peers apply a received message; on the server, Broadcast has already applied
    /// the change.
    /// </summary>
    public void OnReceived() { if (!NetworkServer.active) BehemothPassengerCarrier.Apply(this); }
    internal void Broadcast()
    {
        if (!NetworkServer.active) return;
        BehemothPassengerCarrier.Apply(this);
        this.Send(R2API.Networking.NetworkDestination.Clients);
    }
}
