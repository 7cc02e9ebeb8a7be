// Stand-in for MLAPI.Serialization, the game's network serializer: a reader and a writer over an
// IL2CPP stream, plus the pooled reader/writer the game borrows and hands back. Whole bytes only,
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

        public Stream Source => Own._source;

        public void SetStream(Stream stream) => Own._source = stream;

        public byte ReadByteDirect()
        {
            int b = Source.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("BitReader: end of stream");
            return (byte)b;
        }

        public sbyte ReadSByte() => (sbyte)ReadByteDirect();
    }

    /// <summary>Writes values to a stream.</summary>
    public class BitWriter : Il2CppSystem.Object
    {
        private Stream _sink;

        public BitWriter() { }
        public BitWriter(Stream stream) { _sink = stream; }
        public BitWriter(IntPtr pointer) : base(pointer) { }

        private BitWriter Own => Self as BitWriter ?? this;

        public Stream Sink => Own._sink;

        public void SetStream(Stream stream) => Own._sink = stream;

        public void WriteByte(byte value) => Sink.WriteByte(value);

        public void WriteSByte(sbyte value) => Sink.WriteByte((byte)value);
    }
}

namespace MLAPI.Serialization.Pooled
{
    /// <summary>A reader lent from a pool; disposing it gives it back.</summary>
    public sealed class PooledBitReader : BitReader, IDisposable
    {
        private static readonly Stack<PooledBitReader> Pool = new();
        private bool _lent;

        public PooledBitReader() { }
        public PooledBitReader(IntPtr pointer) : base(pointer) { }

        public static PooledBitReader Get(Stream stream)
        {
            PooledBitReader reader;
            lock (Pool) reader = Pool.Count > 0 ? Pool.Pop() : new PooledBitReader();
            reader.SetStream(stream);
            reader._lent = true;
            return reader;
        }

        public void Dispose()
        {
            if (!_lent) return;
            _lent = false;
            SetStream(null);
            lock (Pool) Pool.Push(this);
        }
    }

    /// <summary>A writer lent from a pool; disposing it gives it back.</summary>
    public sealed class PooledBitWriter : BitWriter, IDisposable
    {
        private static readonly Stack<PooledBitWriter> Pool = new();
        private bool _lent;

        public PooledBitWriter() { }
        public PooledBitWriter(IntPtr pointer) : base(pointer) { }

        public static PooledBitWriter Get(Stream stream)
        {
            PooledBitWriter writer;
            lock (Pool) writer = Pool.Count > 0 ? Pool.Pop() : new PooledBitWriter();
            writer.SetStream(stream);
            writer._lent = true;
            return writer;
        }

        public void Dispose()
        {
            if (!_lent) return;
            _lent = false;
            SetStream(null);
            lock (Pool) Pool.Push(this);
        }
    }
}
