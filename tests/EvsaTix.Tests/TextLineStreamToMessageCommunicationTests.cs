/*
 * Checks that TextLineStreamToMessageCommunication turns a byte stream, delivered in arbitrary
 * chunks, into whole text lines. Each line it sends is UTF-8 text ending in a single newline.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Xunit;

namespace EvsaTix.Tests
{
    public class TextLineStreamToMessageCommunicationTests
    {
        /// <summary>
        /// Read hands out the scripted chunks in order and throws IOException once they run out,
        /// simulating a lost connection. Sent collects every byte written.
        /// </summary>
        private class ChunkCommunication : ICommunication
        {
            public readonly Queue<byte[]> Chunks = new Queue<byte[]>();
            public readonly MemoryStream Sent = new MemoryStream();

            public void Dispose() { }
            public void Send(byte[] data) => Sent.Write(data, 0, data.Length);
            public byte[] Read(int extraTimeout = 0) => Chunks.Count > 0 ? Chunks.Dequeue() : throw new IOException("Connection lost.");
            public void Connect(string ipAddress = null) { }
        }

        [Fact]
        public void ReadsLinesWhateverTheChunksAndSendsOneLinePerMessage()
        {
            var bytes = Encoding.UTF8.GetBytes("{\"a\":\"é\"}\r\n{\"b\":2}\n{\"c\"");
            var communication = new ChunkCommunication();
            // A one-byte first chunk, a split inside the two-byte 'é', and two lines in one chunk.
            communication.Chunks.Enqueue(new[] {bytes[0]});
            communication.Chunks.Enqueue(bytes.Skip(1).Take(6).ToArray());
            communication.Chunks.Enqueue(bytes.Skip(7).ToArray());
            var lines = new TextLineStreamToMessageCommunication(communication);

            // The CRLF ending is removed whole, and the split two-byte character decodes intact.
            Assert.Equal("{\"a\":\"é\"}", lines.ReadMessage());
            Assert.Equal("{\"b\":2}", lines.ReadMessage());
            // The trailing fragment has no newline, so it is never returned; the next read finds
            // the queue empty and its IOException reaches the caller.
            Assert.Throws<IOException>(() => lines.ReadMessage());

            lines.SendMessage("{\"d\":\"ü\"}");
            Assert.Equal("{\"d\":\"ü\"}\n", Encoding.UTF8.GetString(communication.Sent.ToArray()));
        }
    }
}
