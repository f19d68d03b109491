using System;
using System.IO;
using Eltelix.Azure.StorageExplorer.Model;

namespace Eltelix.Azure.StorageExplorer
{
    /// <summary>
    /// Wraps a stream for reading and raises ProgressChanged after each read with the wrapped
    /// stream's position, so a stream that is read again from 0 reports from 0 again.
    /// </summary>
    public class ProgressStream : Stream
    {
        private readonly Stream _stream;
        private long _length;

        public event EventHandler<TransferProgressChangedEventArgs> ProgressChanged;

        public ProgressStream(Stream stream)
        {
            _stream = stream;
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => _stream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _stream.Read(buffer, offset, count);
            ProgressChanged?.Invoke(this, new TransferProgressChangedEventArgs(_stream.Position, _length));
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

        /// <summary>
        /// Sets the total that the events report; the wrapped stream is not touched.
        /// </summary>
        public override void SetLength(long value) => _length = value;

        public override void Flush() => _stream.Flush();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
