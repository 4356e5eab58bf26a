// Unity.Netcode stand-in: FastBufferWriter/FastBufferReader, real little-endian byte serialization
// over a managed array. A plain stand-in, not Unity Netcode.
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>Bytes and cursor shared by every copy of one writer or reader (both are structs).</summary>
    internal sealed class ByteStore
    {
        internal byte[] Data;
        internal int Position, Length, Max;

        internal ByteStore(byte[] data, int length, int max) { Data = data; Length = length; Max = max; }

        /// <summary>The next n bytes; a writer grows up to Max, a reader stops at Length.</summary>
        internal Span<byte> Take(int n, bool write)
        {
            int end = Position + n;
            if (!write && end > Length) throw new OverflowException($"Reading {n} bytes at {Position} passes the end ({Length})");
            if (write && end > Data.Length)
            {
                if (end > Max) throw new OverflowException($"Writing {n} bytes at {Position} passes the buffer's limit ({Max})");
                Array.Resize(ref Data, Math.Min(Max, Math.Max(end, Data.Length * 2)));
            }
            var span = Data.AsSpan(Position, n);
            Position = end;
            if (write) Length = Math.Max(Length, end);
            return span;
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        internal readonly ByteStore Store;

        /// <summary>size bytes at first; the buffer grows up to maxSize (no growth when maxSize is below size).</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) =>
            Store = new ByteStore(new byte[Math.Max(0, size)], 0, Math.Max(size, maxSize));

        public int Position => Store.Position;
        public int Length => Store.Length;

        /// <summary>Writes the value's bytes as they lie in memory (little-endian on every supported host).</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Store.Take(Unsafe.SizeOf<T>(), true), in value);

        /// <summary>A uint count of chars, then each char as one byte (oneByteChars) or two little-endian bytes.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= string.Empty;
            BinaryPrimitives.WriteUInt32LittleEndian(Store.Take(4, true), (uint)s.Length);
            Span<byte> bytes = Store.Take(s.Length * (oneByteChars ? 1 : 2), true);
            for (int i = 0; i < s.Length; i++)
                if (oneByteChars) bytes[i] = (byte)s[i];
                else BinaryPrimitives.WriteUInt16LittleEndian(bytes.Slice(i * 2), s[i]);
        }

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly ByteStore store;

        /// <summary>Reads a copy of the writer's bytes from offset, length bytes (-1: up to the writer's length).</summary>
        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0, Allocator copyAllocator = Allocator.Temp)
        {
            int n = length < 0 ? writer.Length - offset : Math.Min(length, writer.Length - offset);
            store = new ByteStore(writer.Store.Data.AsSpan(offset, n).ToArray(), n, n);
        }

        public int Position => store.Position;
        public int Length => store.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(store.Take(Unsafe.SizeOf<T>(), false));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(store.Take(4, false));
            ReadOnlySpan<byte> bytes = store.Take(count * (oneByteChars ? 1 : 2), false);
            var chars = new char[count];
            for (int i = 0; i < count; i++)
                chars[i] = oneByteChars ? (char)bytes[i] : (char)BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(i * 2));
            s = new string(chars);
        }

        public void Dispose() { }
    }
}
