// Stand-in for the engine's networking subset (UnityEngine.Networking): one host that is both the server and the
// local client; real little-endian bytes for messages, net ids handed out per NetworkIdentity and looked up by id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkConnection
    {
        public int connectionId;
        public override string ToString() => "connection " + connectionId;
    }

    public static class NetworkServer
    {
        // The host is up from the start; tests may switch it off to play a remote client.
        public static bool active { get; set; } = true;
        // Only the host's own local client is connected.
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection> { new NetworkConnection { connectionId = 0 } };
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }

    public class NetworkIdentity : Behaviour
    {
        static uint lastId;
        static readonly Dictionary<uint, NetworkIdentity> byId = new Dictionary<uint, NetworkIdentity>();
        uint id;
        // Like a spawned object, an identity has an id once it has woken (its object went live); a dormant prefab reads 0.
        public NetworkInstanceId netId => new NetworkInstanceId(awoken ? Claim() : 0);
        public bool hasAuthority => NetworkServer.active;
        public NetworkConnection clientAuthorityOwner { get; set; }
        public NetworkConnection connectionToClient { get; set; }
        void Awake() => Claim();
        // A copy made by Instantiate carries its source's id, which the registry still gives to the source: it gets its own.
        uint Claim()
        {
            if (id == 0 || !byId.TryGetValue(id, out var owner) || !ReferenceEquals(owner, this)) { id = ++lastId; byId[id] = this; }
            return id;
        }
        internal static GameObject Find(NetworkInstanceId netId) => byId.TryGetValue(netId.Value, out var i) && i ? i.gameObject : null;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity Identity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => Identity ? Identity.netId : default;
        public bool isServer => NetworkServer.active;
        public bool hasAuthority => Identity && Identity.hasAuthority;
        public NetworkConnection connectionToClient => Identity ? Identity.connectionToClient : null;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(ulong v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        // UTF-8 bytes after a 16-bit byte count; null goes as "".
        public void Write(string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v ?? "");
            if (b.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter.Write(string) too long: " + b.Length);
            w.Write((ushort)b.Length); w.Write(b);
        }
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer ?? Array.Empty<byte>())); }
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString()
        {
            int n = r.ReadUInt16(); byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException("NetworkReader.ReadString past the end");
            return Encoding.UTF8.GetString(b);
        }
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

namespace UnityEngine.Networking.NetworkSystem
{
    public class EmptyMessage { }
}
