/*
 * Accepts WebSocket upgrades after checking the caller either by login headers or by a session
 * cookie, then reads client frames whose text payloads name configured nodes. ProcessRequest
 * authenticates and calls BeginResponse, which writes the 101 reply and hands the stream to
 * Reader. Reader gathers bytes in the instance buffer and calls DecodeMessage for each complete
 * frame. A decoded ID that resolves to a camera device starts that camera's stream on the same
 * stream in a background task; an empty ID, "close", end of stream or an exception ends reading.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BOSCommon;
using BOSCommon.Interfaces;
using BOSCommon.Node.Common;
using BOSCommon.Services.Http;

namespace RendaLia.Http
{
    public class StreamingService
    {
        /// <summary>
        /// Holds bytes not yet decoded between reads in Reader; all reads of one instance share it.
        /// </summary>
        private readonly byte[] mBuffer = new byte[128000];
        public static RendaLiaMain Server => (RendaLiaMain)Helpers.Instance.RendaLiaInstance.Server;
        public Session.ClientSession Session => HttpServer.Session;

        public string BasePath => "streaming";

        public void ProcessRequest(Stream stream, HttpRequest request)
        {
            if (request.Headers.ContainsKey("sec-websocket-key") && request.Headers.ContainsKey("loginusername") && request.Headers.ContainsKey("loginpassword"))
            {
                var u = request.Headers["loginusername"];
                var p = request.Headers["loginpassword"];
                // Appending this fixed GUID to the client key is the WebSocket accept computation
                // that BeginResponse hashes.
                var key = request.Headers["sec-websocket-key"] +
                                    "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                // On a failed credential check nothing is written in this branch.
                if (Server.SessionManager.CheckCredentials(Server, u, p))
                {
                    BeginResponse(stream, key);
                }
            }
            
            if (request.Headers.ContainsKey("sec-websocket-key") &&
                request.Headers.ContainsKey("cookie"))
            {
                var key = request.Headers["sec-websocket-key"] +
                                 "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                var c = request.Headers["cookie"];
                var s = Server.SessionManager.GetSessionFromCookie(c);
                // An unknown session returns without writing any reply.
                if (Server.SessionManager.GetSessionFromID(s) == null)
                {

                    return;
                }

                var session = Server.SessionManager.GetSessionFromID(s);
                if (session != null) BeginResponse(stream, key);
                
            }
        }

        private void BeginResponse(Stream stream, string key)
        {
            string hash;

            using (var sha1 = SHA1.Create())
            {
                // The Base64 form of the SHA-1 of the ASCII key is the Sec-WebSocket-Accept value
                // the client verifies.
                var keyBytes = sha1.ComputeHash(Encoding.ASCII.GetBytes(key));
                hash = Convert.ToBase64String(keyBytes);
            }

            var resText = new StringBuilder();
            resText.Append("HTTP/1.1 101 Switching Protocols\r\n");
            resText.Append("Upgrade: websocket\r\n");
            resText.Append("Connection: Upgrade\r\n");
            resText.Append("Sec-WebSocket-Accept: " + hash + "\r\n");
            // The empty line ends the headers; frames follow on the same stream.
            resText.Append("\r\n");

            var bytes = Encoding.ASCII.GetBytes(resText.ToString());

            stream.Write(bytes, 0, bytes.Length);
            
            // This call blocks in Reader until the connection ends.
            Reader(stream);
        }

        public void Reader(Stream stream)
        {
            try
            {
                // Bytes read but not yet decoded: a read may end inside a frame or hold several.
                var count = 0;
                while (true)
                {
                    var i = stream.Read(mBuffer, count, mBuffer.Length - count);
                    if (i == 0) return;
                    count += i;
                    string requestID;
                    while ((requestID = DecodeMessage(mBuffer, count, out var frameLength)) != null)
                    {
                        count -= frameLength;
                        // Shifting the leftover bytes to the front keeps the next frame at index
                        // 0, where DecodeMessage expects it.
                        Array.Copy(mBuffer, frameLength, mBuffer, 0, count);
                        if (string.IsNullOrEmpty(requestID) || requestID == "close") return;
                        var hostedNode = Server.Configuration.GetNode(requestID);
                        // Unknown or non-camera nodes are ignored; the camera writes on its own
                        // task while this loop keeps reading.
                        if (hostedNode?.NodeObject is ICameraDevice camera)
                            Task.Run(() => camera.StartStream(stream));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from decoding or lookup, closes the stream.
                stream.Close();
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Decodes the first frame of the <paramref name="length"/> bytes read; null while they do not hold it whole.
        /// </summary>
        private string DecodeMessage(byte[] bytes, int length, out int frameLength)
        {
            frameLength = 0;
            if (length < 2) return null;
            var secondByte = bytes[1];
            // The low seven bits give the length; 126 and 127 mean a 2-byte or 8-byte big-endian
            // length follows.
            long dataLength = secondByte & 127;
            var indexFirstMask = 2;
            if (dataLength == 126)
                indexFirstMask = 4;
            else if (dataLength == 127)
                indexFirstMask = 10;

            // The four mask bytes are read as if every client frame is masked.
            var masks = bytes.Skip(indexFirstMask).Take(4);
            var indexFirstDataByte = indexFirstMask + 4;
            if (length < indexFirstDataByte) return null;
            if (indexFirstMask == 4)
                dataLength = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2));
            else if (indexFirstMask == 10)
                dataLength = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(2));
            // For example, a 200-byte payload has 126 here, its length in bytes 2–3, the mask at 4
            // and the data at 8, so 208 bytes must be present.
            if (length - indexFirstDataByte < dataLength) return null;
            frameLength = indexFirstDataByte + (int)dataLength;

            var decoded = new byte[dataLength];
            for (int i = indexFirstDataByte, j = 0; i < frameLength; i++, j++)
            {
                // Each payload byte is XORed with the mask byte at its offset modulo 4.
                decoded[j] = (byte)(bytes[i] ^ masks.ElementAt(j % 4));
            }

            return Encoding.UTF8.GetString(decoded, 0, decoded.Length);
        }
    }
}
