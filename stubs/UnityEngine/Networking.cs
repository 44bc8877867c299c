// Stand-in for Unity's networking layer (UnityEngine.Networking): the host is the server and the
// only peer, and the writer and reader really write and read bytes, so a state's payload
// round-trips.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;

        /// <summary>With no clients, there is no one to announce the object to.</summary>
        public static void Spawn(GameObject obj)
        {
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public void Write(int value) => _writer.Write(value);

        public void Write(Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader _reader;

        public NetworkReader(byte[] buffer)
        {
            _reader = new BinaryReader(new MemoryStream(buffer));
        }

        public int ReadInt32() => _reader.ReadInt32();

        public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }
}
