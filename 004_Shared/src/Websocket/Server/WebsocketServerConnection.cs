/*
 * One HttpRequestReader reads from the byte connection throughout. It first parses the HTTP
 * upgrade request and later returns raw frame bytes from the same connection. For that reason
 * Start must finish before ReadMessage is called, and each message must be read to its end in
 * order. ReadMessage collects message fragments, answering control frames in between. Every
 * outgoing frame goes through SendFrame under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Server;

namespace Shared.Websocket.Server
{
    /// <summary>
    /// The server end of a WebSocket (RFC 6455) on a byte connection: Start answers the opening
    /// handshake, then each text message is one JSON message. Pings are answered; a close frame
    /// ends reading with IOException.
    /// </summary>
    public class WebsocketServerConnection : ITextMessageCommunication
    {
        /// <summary>
        /// RFC 6455 fixes this GUID. The accept value is the Base64 of the SHA-1 of the client's
        /// key followed by this text.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int OpText = 0x1;
        private const int OpClose = 0x8;
        private const int OpPing = 0x9;
        private const int OpPong = 0xA;

        private readonly ICommunication _communication;
        private readonly HttpRequestReader _reader;
        private readonly string _debugName;
        /// <summary>
        /// Serializes whole frames. A pong or close echoed from the reading thread cannot
        /// interleave its bytes with a SendMessage from another thread.
        /// </summary>
        private readonly object _sendLock = new object();

        public WebsocketServerConnection(ICommunication communication, string debugName)
        {
            _communication = communication;
            _debugName = debugName;
            _reader = new HttpRequestReader(communication);
        }

        /// <summary>
        /// A request that is no WebSocket upgrade gets 400 and throws IOException.
        /// </summary>
        public void Start()
        {
            var request = _reader.ReadRequest();
            var key = request.Headers["Sec-WebSocket-Key"];
            // A request passes only when it has a Sec-WebSocket-Key and an Upgrade header equal to
            // websocket in any letter case.
            if (key == null || !string.Equals(request.Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase))
            {
                _communication.Send(new HttpResponse(HttpStatusCodes.BadRequestError, "WebSocket upgrade expected").ToBytes());
                throw new IOException($"'{_debugName}' got no WebSocket upgrade request.");
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                // The key is hashed exactly as it arrived, with no trimming or decoding.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }

            _communication.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                                                        $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        }

        public string ReadMessage()
        {
            // Payload bytes build up across fragments until a frame with the FIN bit set closes
            // the message.
            var message = new List<byte>();
            while (true)
            {
                var head = _reader.ReadBytes(2);
                // The low 7 bits of the second byte hold the length. The value 126 means a 2-byte
                // length follows and 127 means an 8-byte length follows, both big-endian. For
                // example, 126 followed by 0x01 0x2C gives 300.
                long length = head[1] & 0x7F;
                if (length >= 126)
                {
                    var extended = _reader.ReadBytes(length == 126 ? 2 : 8);
                    length = 0;
                    foreach (var b in extended)
                    {
                        length = (length << 8) | b;
                    }
                }

                // Bit 0x80 of the second byte tells whether a 4-byte masking key comes before the
                // payload.
                var mask = (head[1] & 0x80) != 0 ? _reader.ReadBytes(4) : null;
                // Lengths above int.MaxValue throw OverflowException here instead of wrapping to a
                // negative count.
                var payload = _reader.ReadBytes(checked((int) length));
                // Unmasking XORs each byte with the key byte at position i mod 4. Frames without a
                // mask are left as they are.
                for (var i = 0; mask != null && i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }

                // The opcode sits in the low nibble of the first byte. Text, binary and
                // continuation frames all take the default branch and are appended to the message
                // being built.
                switch (head[0] & 0x0F)
                {
                    case OpClose:
                        // The close payload is echoed back before the exception, and any partly
                        // read message is dropped.
                        SendFrame(OpClose, payload);
                        throw new IOException($"'{_debugName}' was closed by the peer.");
                    case OpPing:
                        // A ping in the middle of a fragmented message is answered without losing
                        // the fragments already gathered.
                        SendFrame(OpPong, payload);
                        break;
                    case OpPong:
                        break;
                    default:
                        message.AddRange(payload);
                        // The FIN bit is 0x80 of the first byte. Without it the loop reads the
                        // next frame.
                        if ((head[0] & 0x80) != 0)
                        {
                            return Encoding.UTF8.GetString(message.ToArray());
                        }

                        break;
                }
            }
        }

        public void SendMessage(string message)
        {
            SendFrame(OpText, Encoding.UTF8.GetBytes(message));
        }

        public void Dispose()
        {
            _communication.Dispose();
        }

        /// <summary>
        /// One final, unmasked frame, as a server sends them.
        /// </summary>
        private void SendFrame(int opcode, byte[] payload)
        {
            // The first byte sets FIN and carries the opcode. The second byte never has the mask
            // bit, because frames sent by a server are not masked.
            var frame = new List<byte> {(byte) (0x80 | opcode)};
            // The length takes one byte below 126. For example, a 300-byte payload instead gives
            // 126, 0x01, 0x2C, and any payload over 65535 bytes gives 127 followed by eight
            // big-endian bytes.
            if (payload.Length < 126)
            {
                frame.Add((byte) payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.AddRange(new byte[] {126, (byte) (payload.Length >> 8), (byte) payload.Length});
            }
            else
            {
                frame.Add(127);
                for (var shift = 56; shift >= 0; shift -= 8)
                {
                    frame.Add((byte) ((long) payload.Length >> shift));
                }
            }

            frame.AddRange(payload);
            lock (_sendLock)
            {
                _communication.Send(frame.ToArray());
            }
        }
    }
}
