using System;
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
                var key = request.Headers["sec-websocket-key"] +
                                    "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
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
                var keyBytes = sha1.ComputeHash(Encoding.ASCII.GetBytes(key));
                hash = Convert.ToBase64String(keyBytes);
            }

            var resText = new StringBuilder();
            resText.AppendLine("HTTP/1.1 101 Switching Protocols");
            resText.AppendLine("Upgrade: websocket");
            resText.AppendLine("Connection: Upgrade");
            resText.AppendLine("Sec-WebSocket-Accept: " + hash);
            resText.AppendLine("");

            var bytes = Encoding.ASCII.GetBytes(resText.ToString());

            stream.Write(bytes, 0, bytes.Length);
            
            Reader(stream);
        }

        public void Reader(Stream stream)
        {
            try
            {
                while (true)
                {
                    var i = stream.Read(mBuffer, 0, mBuffer.Length);
                    if (i == 0) return;
                    var requestID = DecodeMessage(mBuffer, i);
                    if (string.IsNullOrEmpty(requestID) || requestID == "close") return;
                    var hostedNode = Server.Configuration.GetNode(requestID);
                    if (hostedNode?.NodeObject is ICameraDevice camera)
                        Task.Run(() => camera.StartStream(stream));
                }
            }
            catch (Exception e)
            {
                stream.Close();
                Console.WriteLine(e);
            }
        }

        private string DecodeMessage(byte[] bytes, int length)
        {
            var secondByte = bytes[1];
            var dataLength = secondByte & 127;
            var indexFirstMask = 2;
            if (dataLength == 126)
                indexFirstMask = 4;
            else if (dataLength == 127)
                indexFirstMask = 10;

            var masks = bytes.Skip(indexFirstMask).Take(4);
            var indexFirstDataByte = indexFirstMask + 4;

            var decoded = new byte[length - indexFirstDataByte];
            for (int i = indexFirstDataByte, j = 0; i < length; i++, j++)
            {
                decoded[j] = (byte)(bytes[i] ^ masks.ElementAt(j % 4));
            }

            return Encoding.UTF8.GetString(decoded, 0, decoded.Length);
        }
    }
}
