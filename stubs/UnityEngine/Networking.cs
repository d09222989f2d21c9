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
        public bool IsEmpty() => m_Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);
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

        public bool IsValid()
        {
            if (bytes == null) return false;
            foreach (byte b in bytes) if (b != 0) return true;
            return false;
        }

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
        internal static NetworkHash128 FromBytes(byte[] b) => new NetworkHash128 { bytes = b };

        public override string ToString()
        {
            var s = new StringBuilder(32);
            foreach (byte b in Bytes) s.Append(b.ToString("x2"));
            return s.ToString();
        }

        public bool Equals(NetworkHash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is NetworkHash128 other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(NetworkHash128 a, NetworkHash128 b) => a.Equals(b);
        public static bool operator !=(NetworkHash128 a, NetworkHash128 b) => !a.Equals(b);
    }

    // Little-endian binary; strings as a ushort byte count and UTF-8; objects as their network id.
    public class NetworkWriter
    {
        readonly MemoryStream stream;
        readonly BinaryWriter w;

        public NetworkWriter() { stream = new MemoryStream(); w = new BinaryWriter(stream, new UTF8Encoding(false)); }
        public NetworkWriter(byte[] buffer) : this() { w.Write(buffer ?? new byte[0]); }

        public short Position => (short)stream.Position;
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public byte[] AsArray() => ToArray();
        public void SeekZero() { stream.Position = 0; stream.SetLength(0); }

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(short value) => w.Write(value);
        public void Write(ushort value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(long value) => w.Write(value);
        public void Write(ulong value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(double value) => w.Write(value);

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter Write(string) too long: " + bytes.Length);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        public void Write(byte[] buffer, int count) => Write(buffer, 0, count);
        public void Write(byte[] buffer, int offset, int count) => w.Write(buffer, offset, count);

        public void WriteBytesFull(byte[] buffer)
        {
            w.Write((ushort)(buffer == null ? 0 : buffer.Length));
            if (buffer != null) w.Write(buffer);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            w.Write((ushort)count);
            if (count > 0) w.Write(buffer, 0, count);
        }

        public void WritePackedUInt32(uint value) => Write7Bit(value);

        void Write7Bit(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                w.Write(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
        }

        public void Write(Vector2 v) { w.Write(v.x); w.Write(v.y); }
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public void Write(Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        public void Write(Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        public void Write(NetworkInstanceId id) => w.Write(id.Value);
        public void Write(NetworkHash128 hash) => w.Write(hash.Bytes, 0, 16);
        public void Write(NetworkIdentity identity) => w.Write(identity == null ? 0u : identity.netId.Value);
        public void Write(GameObject gameObject) => Write(gameObject == null ? null : gameObject.GetComponent<NetworkIdentity>());
        public void Write(Transform transform) => Write(transform == null ? null : transform.gameObject);
        public void Write(MessageBase message) => message?.Serialize(this);
    }

    public class NetworkReader
    {
        readonly MemoryStream stream;
        readonly BinaryReader r;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(stream, new UTF8Encoding(false)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)stream.Position;
        public int Length => (int)stream.Length;
        public void SeekZero() => stream.Position = 0;

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        public string ReadString() => Encoding.UTF8.GetString(ReadExact(r.ReadUInt16()));
        public byte[] ReadBytes(int count) => ReadExact(count);
        public byte[] ReadBytesAndSize() => ReadExact(r.ReadUInt16());
        public uint ReadPackedUInt32() => (uint)Read7Bit();

        byte[] ReadExact(int count)
        {
            byte[] bytes = r.ReadBytes(count);
            if (bytes.Length != count) throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer");
            return bytes;
        }

        ulong Read7Bit()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }

        public Vector2 ReadVector2() => new Vector2(r.ReadSingle(), r.ReadSingle());
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Vector4 ReadVector4() => new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Color ReadColor() => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public NetworkHash128 ReadNetworkHash128() => NetworkHash128.FromBytes(ReadExact(16));
        public GameObject ReadGameObject() => ClientScene.FindLocalObject(ReadNetworkId());

        public NetworkIdentity ReadNetworkIdentity()
        {
            GameObject go = ReadGameObject();
            return go == null ? null : go.GetComponent<NetworkIdentity>();
        }

        public Transform ReadTransform()
        {
            GameObject go = ReadGameObject();
            return go == null ? null : go.transform;
        }

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(this);
            return message;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var message = new TMsg();
            message.Deserialize(reader);
            return message;
        }

        public void ReadMessage<TMsg>(TMsg message) where TMsg : MessageBase => message.Deserialize(reader);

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

        public int connectionId = nextConnectionId++;
        public string address = "localClient";
        public bool isReady = true;
        public NetworkClient client;
        public bool isConnected => client != null && client.isConnected;

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 0);
        public virtual bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 1);

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (client == null || !client.isConnected) return false;
            if (client.handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                NetworkMessage.Deliver(handler, msgType, msg, client.connection, channelId);
            return true;
        }

        public void Disconnect() { if (client != null) client.isConnected = false; }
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
        public string serverIp { get; set; } = "localhost";
        public int serverPort { get; set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlerTable[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlerTable.Remove(msgType);

        // Host side: connects this client to the server of this process.
        public void ConnectLocal()
        {
            isConnected = true;
            active = true;
            if (!NetworkServer.connections.Contains(connection)) NetworkServer.connections.Add(connection);
        }

        public void Disconnect() => isConnected = false;

        public void Shutdown()
        {
            isConnected = false;
            NetworkServer.connections.Remove(connection);
            allClients.Remove(this);
            if (allClients.Count == 0) active = false;
        }

        public bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 0);
        public bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 1);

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
        public static bool localClientActive => localConnection != null;
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();

        public static NetworkConnection localConnection
        {
            get
            {
                foreach (NetworkConnection c in connections) if (c != null && c.client != null) return c;
                return null;
            }
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static void ClearHandlers() => handlers.Clear();

        public static bool SendToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, 0);
        public static bool SendUnreliableToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, 1);

        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId)
        {
            if (!active) return false;
            bool ok = true;
            foreach (NetworkConnection c in connections.ToArray()) if (c != null) ok &= c.SendByChannel(msgType, msg, channelId);
            return ok;
        }

        public static bool SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            foreach (NetworkConnection c in connections) if (c != null && c.connectionId == connectionId) return c.Send(msgType, msg);
            return false;
        }

        public static bool SendToClientOfPlayer(GameObject player, short msgType, MessageBase msg)
        {
            NetworkIdentity id = player == null ? null : player.GetComponent<NetworkIdentity>();
            return id != null && id.connectionToClient != null && id.connectionToClient.Send(msgType, msg);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        public static void Spawn(GameObject obj)
        {
            NetworkIdentity id = obj == null ? null : obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (id != null) _ = id.netId;
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            Spawn(obj);
            NetworkIdentity id = obj == null ? null : obj.GetComponent<NetworkIdentity>();
            return id != null && id.AssignClientAuthority(conn);
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>();
            if (id != null) NetworkIdentity.Forget(id);
            Object.Destroy(obj);
        }

        public static void UnSpawn(GameObject obj)
        {
            NetworkIdentity id = obj == null ? null : obj.GetComponent<NetworkIdentity>();
            if (id != null) NetworkIdentity.Forget(id);
        }
    }

    public static class ClientScene
    {
        public static NetworkConnection readyConnection { get; set; }
        public static bool ready { get; set; } = true;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        // Host side: a client connected to the server of this process.
        public static NetworkClient ConnectLocalServer()
        {
            var client = new NetworkClient();
            client.ConnectLocal();
            readyConnection = client.connection;
            return client;
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint nextNetId = 1;
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        [SerializeField] NetworkHash128 m_AssetId;
        [SerializeField] bool m_ServerOnly;
        [SerializeField] bool m_LocalPlayerAuthority;
        uint m_NetId;
        bool? authority;

        // An id is given on first use; a copy made by Instantiate gets its own on its first use.
        public NetworkInstanceId netId
        {
            get
            {
                if (m_NetId == 0 || (spawned.TryGetValue(m_NetId, out NetworkIdentity owner) && !ReferenceEquals(owner, this)))
                {
                    m_NetId = nextNetId++;
                    spawned[m_NetId] = this;
                }
                return new NetworkInstanceId(m_NetId);
            }
        }

        public NetworkHash128 assetId => m_AssetId;
        public bool serverOnly { get => m_ServerOnly; set => m_ServerOnly = value; }
        public bool localPlayerAuthority { get => m_LocalPlayerAuthority; set => m_LocalPlayerAuthority = value; }
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        // Host side: authority defaults to the server's; set it to model a remote or client-owned object.
        public bool hasAuthority { get => authority ?? NetworkServer.active; set => authority = value; }
        public bool isLocalPlayer { get; set; }
        public short playerControllerId { get; set; } = -1;
        public NetworkConnection clientAuthorityOwner { get; private set; }
        public NetworkConnection connectionToClient { get; set; }
        public NetworkConnection connectionToServer { get; set; }

        public bool AssignClientAuthority(NetworkConnection conn)
        {
            if (conn == null) return false;
            clientAuthorityOwner = conn;
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (clientAuthorityOwner != conn) return false;
            clientAuthorityOwner = null;
            return true;
        }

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

    public class NetworkBehaviour : MonoBehaviour
    {
        // Objects with network behaviours carry an identity; one is added when missing.
        NetworkIdentity Identity => GetComponent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>();

        public NetworkInstanceId netId => Identity.netId;
        public bool isServer => Identity.isServer;
        public bool isClient => Identity.isClient;
        public bool isLocalPlayer => Identity.isLocalPlayer;
        public bool hasAuthority => Identity.hasAuthority;
        public bool localPlayerAuthority => Identity.localPlayerAuthority;
        public short playerControllerId => Identity.playerControllerId;
        public NetworkConnection connectionToClient => Identity.connectionToClient;
        public NetworkConnection connectionToServer => Identity.connectionToServer;
    }

    public class NetworkManager : MonoBehaviour
    {
        // Host side: the running manager and its local client.
        public static NetworkManager singleton;
        public NetworkClient client;
        public bool isNetworkActive;
        public int maxConnections = 4;
        public string networkAddress = "localhost";
        public int networkPort = 7777;
    }
}

namespace UnityEngine.Networking.Match
{
    internal static class NamespaceMarker { }
}
