/*
 * Collects bytes in a chain of pooled arrays so that one Stream object can build up a message of
 * any size and send it, or receive a reply and read it back. In write mode, Write fills the
 * current tail array and moves each full tail onto a list. Flush or FlushAsync sends the list and
 * then the tail to the wrapped stream, and returns the listed arrays to the shared pool. InitRead
 * or InitReadAsync switches to read mode, resets the read position and pulls whatever the socket
 * has ready into the same chain. Read then fetches more whenever it is asked for bytes not yet
 * received.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    // This class is for internal use by DaxClient only and should not be exposed externally
    // The capacity of this stream is not bound by the size of a single byte[]
    internal class BufferStream : Stream
    {
        /// <summary>
        /// Every array used here, the tail included, is rented from this pool; ResetBuffers returns
        /// the listed arrays and Dispose returns the tail.
        /// </summary>
        private static readonly ArrayPool<byte> _pool = ArrayPool<byte>.Shared;

        /// <summary>
        /// Rent may hand back a larger array, so the code uses each array's Length rather than this
        /// constant as its capacity.
        /// </summary>
        public const int BUFFER_SIZE = 8192; // 8kb

        /// <summary>
        /// Target of Flush and source of fetched data. It is null after Dispose, and then Flush
        /// sends nothing and Read returns only bytes already held.
        /// </summary>
        private Stream _stream;
        /// <summary>
        /// Queried only for DataAvailable, which Stream does not offer; it may be the same object
        /// as _stream.
        /// </summary>
        private NetworkStream _innerStream;
        /// <summary>
        /// Arrays that are full to their own Length, kept in order. Write, UpdateAfterRead and
        /// Allocate keep that true, which lets Flush, CopyData and ToArray take b.Length as the
        /// byte count.
        /// </summary>
        private readonly List<byte[]> _buffers = new List<byte[]>();
        /// <summary>
        /// Array currently being filled; only its first _writePos bytes are data.
        /// </summary>
        private byte[] _tail;
        private int _writePos;
        /// <summary>
        /// Bytes already handed out by Read since the last SetReadState; AvailableToRead subtracts
        /// it from _length.
        /// </summary>
        private long _readPos;
        /// <summary>
        /// Total bytes held, written or received; ResetBuffers sets it back to 0.
        /// </summary>
        private long _length;
        /// <summary>
        /// A new stream starts writable; only SetReadState changes the mode, and nothing switches
        /// it back.
        /// </summary>
        private StreamMode _streamMode = StreamMode.Write;

        private enum StreamMode { Read, Write };

        public BufferStream()
        {
            _tail = _pool.Rent(BUFFER_SIZE);
        }

        public BufferStream(NetworkStream stream) : this()
        {
            this._stream = stream;
            this._innerStream = stream;
        }

        public BufferStream(Stream stream, NetworkStream innerStream) : this()
        {
            this._stream = stream;
            this._innerStream = innerStream;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Return rented memory
                ResetBuffers();
                // The tail is returned separately because ResetBuffers keeps it for reuse.
                _pool.Return(_tail, false);

                _stream = null;
            }
        }

        public override bool CanRead
        {
            get { return _streamMode == StreamMode.Read; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return _streamMode == StreamMode.Write; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get
            {
                // In write mode this is the offset within the tail only, not the total written;
                // Length gives the total.
                return CanRead ? _readPos : _writePos;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            if (CanWrite && _stream != null)
            {
                // Full arrays go out first, in list order, then the partly used tail, so bytes
                // leave in the order they were written.
                foreach (byte[] b in _buffers)
                {
                    _stream.Write(b, 0, b.Length);
                }
                _stream.Write(_tail, 0, _writePos);
                _stream.Flush();
            }

            // Also runs in read mode, where it simply drops the received bytes.
            ResetBuffers();
        }
        public Task FlushAsync()
        {
            return FlushAsync(CancellationToken.None);
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (CanWrite && _stream != null)
                {
                    foreach (byte[] b in _buffers)
                    {
                        await _stream.WriteAsync(b, 0, b.Length, cancellationToken).ConfigureAwait(false);
                    }

                    await _stream.WriteAsync(_tail, 0, _writePos, cancellationToken).ConfigureAwait(false);
                    await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // As in Flush, buffers are released only after the writes succeed; if a write
                // throws, the data stays held.
                ResetBuffers();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead)
            {
                throw new NotSupportedException("Attempting to read from a write only stream");
            }

            if (offset > buffer.Length)
            {
                throw new ArgumentException("Argument offset cannot be larger than the length of the buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("Argument offset must be greater than 0");
            }

            // Read is served from held bytes and waits on the socket only when the request exceeds
            // them.
            long available = AvailableToRead();

            // Each pass must grow the readable count. A fetch that adds nothing, such as a
            // zero-byte read from a closed socket, raises MalformedResultException instead of
            // looping forever.
            while (_stream != null && count > available)
            {
                FetchAvailableData();

                long oldAvailable = available;
                available = AvailableToRead();

                if (available <= oldAvailable)
                {
                    throw new MalformedResultException(
                        string.Format("Not enough data received on the socket. The read operation requested {0} bytes but there is only {1} available. \r\n                        The socket might be closed or the read operation timed out.", count, available));
                }
            }

            // Fewer than count bytes come back only when _stream is null, since otherwise the loop
            // above leaves at least count bytes available.
            int toRead = available > count ? count : (int)available;
            CopyData(buffer, offset, toRead);

            _readPos += toRead;
            return toRead;
        }

        /// <summary>
        /// Maps _readPos onto the chain by subtracting whole array lengths until the position falls
        /// inside one. It copies from there to the end of each later array, and takes the rest from
        /// the start of the tail. Example with two full 8192-byte arrays and _readPos 10000: the
        /// first array is skipped, copying starts at offset 1808 of the second, and after up to
        /// 6384 bytes it continues at tail offset 0.
        /// </summary>
        private void CopyData(byte[] buffer, int offset, int toRead)
        {
            long innerBufferReadPos = _readPos;

            // Copy from list buffers
            if (_buffers.Count > 0)
            {
                int i = 0;
                foreach (byte[] innerBuffer in _buffers)
                {
                    // A position exactly at an array's end stops here; zero bytes are copied from
                    // that array before moving on.
                    if (innerBufferReadPos <= innerBuffer.Length)
                    {
                        break;
                    }

                    innerBufferReadPos -= innerBuffer.Length;
                    i++;
                }

                while (i < _buffers.Count && toRead > 0)
                {
                    byte[] innerBuffer = _buffers[i];
                    int available = innerBuffer.Length - (int)innerBufferReadPos;

                    int actualCopyCount = available > toRead ? toRead : available;

                    Buffer.BlockCopy(innerBuffer, (int)innerBufferReadPos, buffer, offset, actualCopyCount);

                    offset += actualCopyCount;
                    toRead -= actualCopyCount;

                    i++;
                    // Only the first array is entered partway through; later arrays and the tail
                    // are read from offset 0.
                    innerBufferReadPos = 0;
                }
            }

            // Copy from tail
            if (toRead > 0)
            {
                // If every listed array was skipped, innerBufferReadPos is now an offset into the
                // tail.
                Buffer.BlockCopy(_tail, (int)innerBufferReadPos, buffer, offset, toRead);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("BufferStream does not support seeking.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("BufferStream does not support fixed length.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
            {
                throw new NotSupportedException("Attempting to write to a read only stream.");
            }

            // Example with an 8192-byte tail: writing 20000 bytes copies 8192 and allocates,
            // copies 8192 and allocates again, then leaves 3616 bytes in the third tail with
            // _length at 20000.
            int available = AvailableSpace();

            // The last buffer was just filled up
            if ( available <= 0 )
            {
                // A tail filled exactly by the previous Write is moved to the list only now, at
                // the next Write.
                Allocate();
                available = AvailableSpace();
            }

            while (count > available)
            {
                // Fills the tail to its end so the array joins _buffers full.
                Array.Copy(buffer, offset, _tail, _writePos, available);

                // Allocate a new buffer
                Allocate();

                // Prepare loop invariant for next iteration
                count -= available;
                offset += available;

                _length += available;

                available = AvailableSpace();
            }

            Array.Copy(buffer, offset, _tail, _writePos, count);
            _writePos += count;
            _length += count;
        }

        /// <summary>
        /// Only _readPos and the mode change. Written bytes that were not flushed stay in the chain
        /// and would be read back ahead of any received data, so Flush has to come first.
        /// </summary>
        public void InitRead()
        {
            SetReadState();
            FetchAvailableData();
        }

        public Task InitReadAsync(CancellationToken cancellationToken)
        {
            SetReadState();
            return FetchAvailableDataAsync(cancellationToken);
        }

        private void FetchAvailableData()
        {
            if (_stream == null)
            {
                return;
            }

            // The first read waits until some data arrives. Further reads happen only while the
            // socket already has bytes waiting, so a fetch waits for no more than one arrival.
            do
            {
                int available = AvailableSpace();
                // Each read fills at most the room left in the tail, so UpdateAfterRead can
                // tell when the tail is full.
                int count = _stream.Read(_tail, _writePos, available);
                UpdateAfterRead(available, count);
            }
            while (_innerStream.DataAvailable);
        }

        private async Task FetchAvailableDataAsync(CancellationToken cancellationToken)
        {
            if (_stream == null)
            {
                return;
            }

            do
            {
                int available = AvailableSpace();
                int count = await _stream.ReadAsync(_tail, _writePos, available, cancellationToken).ConfigureAwait(false);
                UpdateAfterRead(available, count);
            }
            while (_innerStream.DataAvailable);
        }

        private void SetReadState()
        {
            _readPos = 0;
            _streamMode = StreamMode.Read;
        }

        /// <summary>
        /// A read that fills the tail exactly moves it to the list and rents a fresh one, keeping
        /// _buffers full. A partial read just advances _writePos, and a zero or negative count
        /// changes nothing.
        /// </summary>
        private void UpdateAfterRead(int available, int readCount)
        {
            if (readCount <= 0)
            {
                return;
            }

            _length += readCount;
            if (readCount == available)
            {
                Allocate();
            }
            else
            {
                _writePos += readCount;
            }
        }

        /// <summary>
        /// Every caller reaches this only when the tail is full.
        /// </summary>
        private void Allocate()
        {
            _buffers.Add(_tail);
            _writePos = 0;
            
            // Rent a new buffer for next time
            _tail = _pool.Rent(BUFFER_SIZE);
        }

        private int AvailableSpace()
        {
            return _tail.Length - _writePos;
        }

        private long AvailableToRead()
        {
            return (_length - _readPos);
        }

        /// <summary>
        /// Copies the whole chain into one new array of _length bytes, in the same order Flush
        /// would send it.
        /// </summary>
        public byte[] ToArray()
        {
            // Assumes _length matches the bytes held.
            byte[] rBytes = new byte[_length];

            int offset = 0;
            foreach (byte[] b in _buffers)
            {
                int count = b.Length;
                Buffer.BlockCopy(b, 0, rBytes, offset, count);
                offset += count;
            }
            Buffer.BlockCopy(_tail, 0, rBytes, offset, _writePos);
            return rBytes;
        }

        /// <summary>
        /// The tail is kept, with _writePos back at 0, so the stream stays usable after Flush; the
        /// mode is not changed.
        /// </summary>
        private void ResetBuffers()
        {
            foreach (byte[] b in _buffers)
            {
                _pool.Return(b, false);
            }
            _buffers.Clear();
            _writePos = 0;
            _readPos = 0;
            _length = 0;
        }
    }
}
