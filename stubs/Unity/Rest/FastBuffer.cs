// Stand-in for Unity Netcode's FastBufferWriter / FastBufferReader: they really serialize
// (little-endian memory copies of unmanaged values, strings as a uint length plus chars).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // A struct like the real one; its state lives in a shared object so copies write to the same buffer.
        sealed class State
        {
            public byte[] buffer;
            public int position;
            public int length;
            public int maxCapacity;
        }

        readonly State s;

        /// <summary>
        /// The allocator is ignored because the buffer is a managed array. So a Temp writer
        /// outlives its frame and Dispose frees nothing, unlike Netcode's native buffers.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            s = new State { buffer = new byte[Math.Max(0, size)], maxCapacity = Math.Max(size, maxSize) };
        }

        public int Length => Math.Max(s.length, s.position);

        // Makes room for bytes more bytes, growing up to the max capacity.
        public bool TryBeginWrite(int bytes)
        {
            int need = s.position + bytes;
            if (need <= s.buffer.Length) return true;
            if (need > s.maxCapacity) return false;
            int size = Math.Min(s.maxCapacity, Math.Max(need, s.buffer.Length * 2));
            Array.Resize(ref s.buffer, size);
            return true;
        }

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (!TryBeginWrite(bytes.Length))
                throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(s.buffer.AsSpan(s.position));
            s.position += bytes.Length;
            if (s.position > s.length) s.length = s.position;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref v, 1)));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // A null string is written as an empty one here, where Netcode's writer throws on
            // null.
            s ??= "";
            uint n = (uint)s.Length;
            WriteValueSafe(in n);
            if (oneByteChars)
            {
                var bytes = new byte[s.Length];
                for (int i = 0; i < s.Length; i++) bytes[i] = (byte)s[i];
                Put(bytes);
            }
            else Put(MemoryMarshal.AsBytes(s.AsSpan()));
        }

        public byte[] ToArray()
        {
            var r = new byte[Length];
            Array.Copy(s.buffer, r, r.Length);
            return r;
        }

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class State
        {
            public byte[] buffer;
            public int position;
        }

        readonly State s;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            var copy = new byte[n];
            Array.Copy(buffer, offset, copy, 0, n);
            s = new State { buffer = copy };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        public int Position => s.position;
        public int Length => s.buffer.Length;

        ReadOnlySpan<byte> Take(int bytes)
        {
            if (bytes < 0 || s.position + bytes > s.buffer.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(s.buffer, s.position, bytes);
            s.position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            if (oneByteChars)
            {
                var bytes = Take((int)n);
                var chars = new char[n];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes[i];
                s = new string(chars);
            }
            else s = new string(MemoryMarshal.Cast<byte, char>(Take(checked((int)n * 2))));
        }

        public void Dispose() { }
    }
}
