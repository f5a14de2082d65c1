/*
 * Keeps only the most recent Capacity bytes written to it, overwriting the oldest once full, and
 * returns them oldest first through ToArray. Writing is the only stream operation it supports:
 * reads, seeks and length changes throw, and Position reports the stored byte count.
 */
using System;
using System.IO;

namespace MileRel.Pelbelia
{
    public class CircularStream : Stream
    {
        public int Capacity => _buffer.Length;
        /// <summary>
        /// Backing store. When full, _startOffset marks the oldest byte; until then data starts at
        /// index 0 and _length grows.
        /// </summary>
        private byte[] _buffer;
        private int _startOffset, _length;

        public CircularStream(int capacity)
        {
            _buffer = new byte[capacity];
        }

        /// <summary>
        /// A non-zero _startOffset only happens once the buffer is full, so the tail from
        /// _startOffset is copied first and then the head up to it. Example: capacity 4 holding
        /// a,b,c,d with start 2 gives c,d,a,b.
        /// </summary>
        public byte[] ToArray()
        {
            var arr = new byte[_length];

            int copied = 0;

            if (_startOffset != 0)
            {
                _buffer.AsSpan(_startOffset).CopyTo(arr);
                copied += Capacity - _startOffset;
            }

            _buffer.AsSpan(0, (arr.Length - copied)).CopyTo(arr.AsSpan().Slice(copied));
            return arr;
        }

        #region Unsupported operations

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;

        public override long Position
        {
            get => _length;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {

        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            if ((offset < 0) || (buffer.Length < offset))
                throw new ArgumentOutOfRangeException(nameof(offset));

            if (count > (buffer.Length - offset))
                throw new ArgumentOutOfRangeException(nameof(count));

            int sourceOffset = offset, remaining = count, capacity = Capacity;
            // Each pass takes one of three cases. Example with capacity 4 and 10 new bytes: the
            // first two passes each refill the whole buffer, then the last two bytes overwrite
            // slots 0 and 1 and move the start to 2, so ToArray returns bytes 6 to 9.
            while (remaining > 0)
            {
                int amount;
                if (remaining >= capacity)
                {
                    amount = capacity;
                    buffer.AsSpan(sourceOffset, amount).CopyTo(_buffer);
                    _startOffset = 0;
                    _length = capacity;
                }
                else if (_length == capacity)
                {
                    // Full buffer: the oldest bytes are overwritten from _startOffset up to the
                    // end and the start wraps to 0; anything left goes round in the next pass.
                    amount = Math.Min(capacity - _startOffset, remaining);
                    buffer.AsSpan(sourceOffset, amount).CopyTo(_buffer.AsSpan(_startOffset));
                    _startOffset += amount;
                    if (_startOffset >= capacity)
                        _startOffset = 0;
                }
                else
                {
                    // Not yet full: bytes are appended after the stored ones, stopping at the end
                    // so any overflow takes the full branch on the next pass.
                    amount = Math.Min(capacity - _length, remaining);
                    buffer.AsSpan(sourceOffset, amount).CopyTo(_buffer.AsSpan(_length));
                    _length += amount;
                }
                sourceOffset += amount;
                remaining -= amount;
            }
        }
    }
}
