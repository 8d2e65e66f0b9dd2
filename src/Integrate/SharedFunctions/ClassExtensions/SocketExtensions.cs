/*
 * Message reading and writing shared by the request socket and the clinical system's connector:
 * each connection carries one UTF-8 message each way.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Integrate.SharedFunctions.ClassExtensions
{
    public static class SocketExtensions
    {
        /// <summary>
        /// Reads until the peer shuts down its sending side or, with toLineEnd, to the first line
        /// break, which is not returned.
        /// </summary>
        public static string ReadMessage(this Socket socket, bool toLineEnd)
        {
            using (var received = new MemoryStream())
            {
                var buffer = new byte[8192];
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    received.Write(buffer, 0, count);
                    if (toLineEnd && Array.IndexOf(buffer, (byte)'\n', 0, count) >= 0) break;
                }

                var message = Encoding.UTF8.GetString(received.ToArray());
                return toLineEnd ? message.Split('\n')[0].TrimEnd('\r') : message;
            }
        }

        public static void SendMessage(this Socket socket, string message)
        {
            socket.Send(Encoding.UTF8.GetBytes(message));
        }
    }
}
