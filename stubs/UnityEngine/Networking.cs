// Stand-in for the host engine (UnityEngine.Networking, the old UNet API): binary writer/reader, message dispatch and
// object ids in one process that is both host and client (loopback).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] uint m_Value;

        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
    }

    [Serializable]
    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        [SerializeField] byte[] bytes;

        public void Reset() => bytes = null;

        // Two hex digits per byte, in order; a shorter text leaves the remaining bytes zero.
        public static NetworkHash128 Parse(string text)
        {
            var result = new NetworkHash128 { bytes = new byte[16] };
            text = text ?? "";
            for (int i = 0; i < 16 && 2 * i < text.Length; i++)
                result.bytes[i] = (byte)(Hex(text[2 * i]) << 4 | (2 * i + 1 < text.Length ? Hex(text[2 * i + 1]) : 0));
            return result;
        }

        static int Hex(char c) => c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : 0;

        internal byte[] Bytes => bytes ?? new byte[16];

        public override string ToString()
        {
            var s = new StringBuilder(32);
            foreach (byte b in Bytes) s.Append(b.ToString("x2"));
            return s.ToString();
        }

        public bool Equals(NetworkHash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is NetworkHash128 other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    // Little-endian binary; strings as a ushort byte count and UTF-8; objects as their network id.
    public class NetworkWriter
    {
        readonly MemoryStream stream;
        readonly BinaryWriter w;

        public NetworkWriter() { stream = new MemoryStream(); w = new BinaryWriter(stream, new UTF8Encoding(false)); }

        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter Write(string) too long: " + bytes.Length);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId id) => w.Write(id.Value);
    }

    public class NetworkReader
    {
        readonly MemoryStream stream;
        readonly BinaryReader r;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(stream, new UTF8Encoding(false)); }

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString() => Encoding.UTF8.GetString(ReadExact(r.ReadUInt16()));

        byte[] ReadExact(int count)
        {
            byte[] bytes = r.ReadBytes(count);
            if (bytes.Length != count) throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer");
            return bytes;
        }

        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        internal short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        internal int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var message = new TMsg();
            message.Deserialize(reader);
            return message;
        }

        // Delivers a message to a handler through a writer/reader round trip.
        internal static void Deliver(NetworkMessageDelegate handler, short msgType, MessageBase message, NetworkConnection conn, int channelId)
        {
            var writer = new NetworkWriter();
            message?.Serialize(writer);
            try
            {
                handler(new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(writer.ToArray()), channelId = channelId });
            }
            catch (Exception e)
            {
                Debug.LogError("UNet handler for message " + msgType + " failed: " + e);
            }
        }
    }

    // One link between the server and a client; with a client set, server sends on it reach that client's handlers.
    public class NetworkConnection
    {
        static int nextConnectionId;

        internal int connectionId = nextConnectionId++;
        internal string address = "localClient";
        public NetworkClient client;

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (client == null || !client.isConnected) return false;
            // A message type with no registered handler is dropped silently and still counts as
            // sent. UNet logs an unknown message ID error for it instead.
            if (client.handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                NetworkMessage.Deliver(handler, msgType, msg, client.connection, channelId);
            return true;
        }

        public override string ToString() => "connectionId: " + connectionId + " address: " + address;
    }

    public class NetworkClient
    {
        // Host side: whether a client runs in this process; clients made with new are listed in allClients.
        public static bool active { get; set; }
        public static List<NetworkClient> allClients { get; } = new List<NetworkClient>();

        readonly Dictionary<short, NetworkMessageDelegate> handlerTable = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkClient()
        {
            connection = new NetworkConnection { client = this };
            allClients.Add(this);
        }

        public NetworkConnection connection { get; }
        public Dictionary<short, NetworkMessageDelegate> handlers => handlerTable;
        public bool isConnected { get; set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlerTable[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlerTable.Remove(msgType);

        // Host side: connects this client to the server of this process.
        internal void ConnectLocal()
        {
            isConnected = true;
            active = true;
            if (!NetworkServer.connections.Contains(connection)) NetworkServer.connections.Add(connection);
        }

        public bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 0);

        public bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (!isConnected) return false;
            if (NetworkServer.active && NetworkServer.handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                NetworkMessage.Deliver(handler, msgType, msg, connection, channelId);
            return true;
        }
    }

    public static class NetworkServer
    {
        // Host side: whether this process runs the server.
        public static bool active { get; set; }
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        internal static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static bool SendToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, 0);

        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId)
        {
            if (!active) return false;
            bool ok = true;
            foreach (NetworkConnection c in connections.ToArray()) if (c != null) ok &= c.SendByChannel(msgType, msg, channelId);
            return ok;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>();
            if (id != null) NetworkIdentity.Forget(id);
            // Only the local object is destroyed and its id freed. UNet's server also sends a
            // destroy message to the clients observing the object.
            Object.Destroy(obj);
        }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        // Host side: a client connected to the server of this process.
        public static NetworkClient ConnectLocalServer()
        {
            var client = new NetworkClient();
            client.ConnectLocal();
            return client;
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint nextNetId = 1;
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        [SerializeField] NetworkHash128 m_AssetId;
        uint m_NetId;

        // An id is given on first use; a copy made by Instantiate gets its own on its first use.
        public NetworkInstanceId netId
        {
            get
            {
                // UNet gives an identity its id only when the object is spawned, and the id reads
                // as 0 before that. Here any read assigns one.
                if (m_NetId == 0 || (spawned.TryGetValue(m_NetId, out NetworkIdentity owner) && !ReferenceEquals(owner, this)))
                {
                    m_NetId = nextNetId++;
                    spawned[m_NetId] = this;
                }
                return new NetworkInstanceId(m_NetId);
            }
        }

        public NetworkHash128 assetId => m_AssetId;
        /// <summary>
        /// The setter is private and nothing in this stub sets it, so it stays null. UNet sets it
        /// when an object is spawned with client authority.
        /// </summary>
        public NetworkConnection clientAuthorityOwner { get; private set; }

        internal static GameObject Find(NetworkInstanceId id)
        {
            if (!spawned.TryGetValue(id.Value, out NetworkIdentity identity)) return null;
            if (identity == null) { spawned.Remove(id.Value); return null; }
            return identity.gameObject;
        }

        internal static void Forget(NetworkIdentity identity)
        {
            if (identity.m_NetId != 0 && spawned.TryGetValue(identity.m_NetId, out NetworkIdentity owner) && ReferenceEquals(owner, identity))
                spawned.Remove(identity.m_NetId);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        // Host side: the running manager and its local client.
        public static NetworkManager singleton;
        public NetworkClient client;
    }
}

namespace UnityEngine.Networking.Match
{
    internal static class NamespaceMarker { }
}
