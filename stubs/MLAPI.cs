// Stand-in for MLAPI.Serialization, the game's network serializer: a reader and a writer over an
// IL2CPP stream, plus the pooled reader the game borrows. Signed bytes only,
// which is all the code reads and writes.
using Stream = Il2CppSystem.IO.Stream;

namespace MLAPI.Serialization
{
    /// <summary>Reads values from a stream.</summary>
    public class BitReader : Il2CppSystem.Object
    {
        private Stream _source;

        public BitReader() { }
        public BitReader(Stream stream) { _source = stream; }
        public BitReader(IntPtr pointer) : base(pointer) { }

        private BitReader Own => Self as BitReader ?? this;

        public void SetStream(Stream stream) => Own._source = stream;

        public sbyte ReadSByte()
        {
            int b = Own._source.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("BitReader: end of stream");
            return (sbyte)(byte)b;
        }
    }

    /// <summary>Writes values to a stream.</summary>
    public class BitWriter : Il2CppSystem.Object
    {
        private Stream _sink;

        public BitWriter() { }
        public BitWriter(Stream stream) { _sink = stream; }
        public BitWriter(IntPtr pointer) : base(pointer) { }

        private BitWriter Own => Self as BitWriter ?? this;

        public void SetStream(Stream stream) => Own._sink = stream;

        public void WriteSByte(sbyte value) => Own._sink.WriteByte((byte)value);
    }
}

namespace MLAPI.Serialization.Pooled
{
    /// <summary>A reader the game borrows for a stream; disposing it lets the stream go.</summary>
    public sealed class PooledBitReader : BitReader, IDisposable
    {
        public PooledBitReader() { }
        public PooledBitReader(IntPtr pointer) : base(pointer) { }

        public static PooledBitReader Get(Stream stream)
        {
            var reader = new PooledBitReader();
            reader.SetStream(stream);
            return reader;
        }

        public void Dispose() => SetStream(null);
    }
}
