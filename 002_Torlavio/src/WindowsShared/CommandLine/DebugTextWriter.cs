/*
 * Provides a TextWriter that accepts everything written to it and discards it. Text is encoded as
 * UTF-16 through a 1024-character buffer and flushed on each write. The target is a write-only
 * stream whose Write ignores the bytes, so nothing is ever output.
 */
using System;
using System.IO;
using System.Text;

namespace WindowsShared.CommandLine
{
    public class DebugTextWriter : StreamWriter
    {

        public DebugTextWriter() : base(new DebugOutStream(), Encoding.Unicode, 1024)
        {
            AutoFlush = true;
        }

        /// <summary>
        /// A write-only, non-seekable sink: Write and Flush do nothing, while reading, seeking,
        /// Length and Position throw InvalidOperationException.
        /// </summary>
        class DebugOutStream : Stream
        {
            public override void Write(byte[] buffer, int offset, int count)
            {
                //Not used - do not want to create misunderstanding with log
            }

            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override void Flush()
            { }

            public override long Length => throw new InvalidOperationException();

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new InvalidOperationException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new InvalidOperationException();
            }

            public override void SetLength(long value)
            {
                throw new InvalidOperationException();
            }

            public override long Position { get => throw new InvalidOperationException(); set => throw new InvalidOperationException(); }
        }
    }
}
