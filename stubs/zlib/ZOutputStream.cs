// Stand-in for zlib.NET's ZOutputStream, which no package served here holds.
// Only what AexReader calls: the zlib data (RFC 1950) written to it is inflated by the
// framework's ZLibStream into the wrapped stream when it is closed, and the wrapped stream is closed too.
using System;
using System.IO;
using System.IO.Compression;

namespace zlib
{
    public class ZOutputStream : Stream
    {
        private readonly Stream _out;
        private readonly MemoryStream _compressed = new MemoryStream();

        public ZOutputStream(Stream output)
        {
            _out = output;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _compressed.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _compressed.Position = 0;
                using (var inflater = new ZLibStream(_compressed, CompressionMode.Decompress))
                {
                    inflater.CopyTo(_out);
                }
                _out.Close();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
