// Stands in for Java.Nio (Buffer, ByteBuffer): a byte array with a read position.
using System;

namespace Java.Nio
{
    public abstract class Buffer : Java.Lang.Object
    {
        protected int position;
        protected int limit;

        public int Remaining() => limit - position;

        public Buffer Position(int newPosition)
        {
            if (newPosition < 0 || newPosition > limit)
            {
                throw new Java.Lang.IllegalArgumentException("position " + newPosition);
            }
            position = newPosition;
            return this;
        }
    }

    public class ByteBuffer : Buffer
    {
        private readonly byte[] data;

        private ByteBuffer(byte[] data)
        {
            this.data = data;
            limit = data.Length;
        }

        public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array);

        public ByteBuffer Get(byte[] dst) => Get(dst, 0, dst.Length);

        public ByteBuffer Get(byte[] dst, int offset, int length)
        {
            if (length > Remaining())
            {
                throw new BufferUnderflowException();
            }
            // Offsets outside dst fail inside Array.Copy with .NET argument exceptions, where Java
            // throws IndexOutOfBoundsException.
            Array.Copy(data, position, dst, offset, length);
            position += length;
            return this;
        }
    }

    public class BufferUnderflowException : Java.Lang.RuntimeException
    {
    }
}
