// Stand-in for MLAPI.Serialization, the game's network serializer: a reader and a writer over an
// IL2CPP stream, plus the pooled reader/writer the game borrows and hands back. Signed bytes only,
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
    /// <summary>The free readers or writers of one kind.</summary>
    internal static class Pool<T> where T : new()
    {
        private static readonly Stack<T> Free = new();

        public static T Take() { lock (Free) return Free.Count > 0 ? Free.Pop() : new T(); }
        public static void Give(T item) { lock (Free) Free.Push(item); }
    }

    /// <summary>A reader lent from a pool; disposing it gives it back.</summary>
    public sealed class PooledBitReader : BitReader, IDisposable
    {
        private bool _lent;

        public PooledBitReader() { }
        public PooledBitReader(IntPtr pointer) : base(pointer) { }

        public static PooledBitReader Get(Stream stream)
        {
            var reader = Pool<PooledBitReader>.Take();
            reader.SetStream(stream);
            reader._lent = true;
            return reader;
        }

        public void Dispose()
        {
            if (!_lent) return;
            _lent = false;
            SetStream(null);
            Pool<PooledBitReader>.Give(this);
        }
    }

    /// <summary>A writer lent from a pool; disposing it gives it back.</summary>
    public sealed class PooledBitWriter : BitWriter, IDisposable
    {
        private bool _lent;

        public PooledBitWriter() { }
        public PooledBitWriter(IntPtr pointer) : base(pointer) { }

        public static PooledBitWriter Get(Stream stream)
        {
            var writer = Pool<PooledBitWriter>.Take();
            writer.SetStream(stream);
            writer._lent = true;
            return writer;
        }

        public void Dispose()
        {
            if (!_lent) return;
            _lent = false;
            SetStream(null);
            Pool<PooledBitWriter>.Give(this);
        }
    }
}
