/*
 * Two data holders pair a socket with a token; StateObject adds a 1024-byte buffer and a
 * StringBuilder for accumulating text.
 */
namespace Telbebex.Pc2Pos
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using Telbebex.Pc2Pos.Infrastructure;
    public class StateObject
    {
        public const int BufferSize = 1024;
        private MessageState State { get; set; }
        /// <summary>
        /// Allocated at BufferSize when each instance is created, so changing the constant resizes
        /// every new buffer.
        /// </summary>
        public byte[] Buffer = new byte[BufferSize];
        public StringBuilder Sb = new StringBuilder();
        public string Token;
        public Socket WorkSocket;
    }

    public class TempAsyncResult
    {
        public string Token;
        public Socket Socket;
    }
}
