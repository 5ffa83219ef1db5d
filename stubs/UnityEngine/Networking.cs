// Stand-in for the engine's networking (UnityEngine.Networking): the server flag, spawning with
// network ids, and the byte writer and reader used by network messages.
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
    }

    public static class NetworkServer
    {
        private static uint lastNetId;

        // The host sets it while it runs a server.
        public static bool active { get; set; }

        // The object gets one fresh id, shared by its network behaviours.
        public static void Spawn(GameObject gameObject)
        {
            NetworkInstanceId id = new NetworkInstanceId(++lastNetId);
            foreach (NetworkBehaviour behaviour in gameObject.GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.netId = id;
        }

        public static void Destroy(GameObject gameObject)
        {
            Object.Destroy(gameObject);
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        // The length first, then the bytes.
        public void WriteBytesFull(byte[] buffer)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((ushort)buffer.Length);
            writer.Write(buffer);
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        public byte[] ReadBytesAndSize()
        {
            ushort count = reader.ReadUInt16();
            return reader.ReadBytes(count);
        }
    }
}
