using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calrira.PowerSensor;
using Xunit;

namespace DradaLio.Tests
{
    public class BlockDataTests
    {
        /// <summary>
        /// Hands out scripted reads, one per Receive, then times out.
        /// </summary>
        private class ScriptedSocket : ISocketWrapper
        {
            public readonly Queue<string> Replies;
            public readonly List<string> Sent = new List<string>();

            public ScriptedSocket(params string[] replies)
            {
                Replies = new Queue<string>(replies);
            }

            public int ReceiveTimeout { get; set; }
            public Socket Socket => null;
            public void Connect(IPAddress[] addresses, int port) { }
            public void Close() { }
            public void Dispose() { }
            public int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue) => 0;

            public int Send(byte[] buffer)
            {
                Sent.Add(Encoding.ASCII.GetString(buffer));
                return buffer.Length;
            }

            public int Receive(byte[] buffer)
            {
                if (Replies.Count == 0)
                    throw new SocketException((int)SocketError.TimedOut);
                return Encoding.ASCII.GetBytes(Replies.Dequeue(), buffer);
            }
        }

        [Fact]
        public void ReadBlockHandlesMalformedBlocks()
        {
            // Excess bytes after the terminator: logged, resynchronized with *OPC?, payload kept.
            var socket = new ScriptedSocket("#15hello\nXY", "1\n");
            Assert.Equal("hello", Encoding.ASCII.GetString(new ScpiTcpIpRawSocketTransport(socket).ReadBlock()));
            Assert.Equal(new[] { "*OPC?\n" }, socket.Sent);
            Assert.Contains(DiagnosticsLog.Instance.DiagnosticLog,
                e => e.Content is DiagnosticsLog.BlockDataExcessData excess && Encoding.ASCII.GetString(excess.Data) == "\nXY");

            // A bad header: resynchronized, and no payload.
            socket = new ScriptedSocket("X15hello\n", "1\n");
            Assert.Null(new ScpiTcpIpRawSocketTransport(socket).ReadBlock());
            Assert.Equal(new[] { "*OPC?\n" }, socket.Sent);

            // A block cut short: the part that came is handed over with the timeout.
            socket = new ScriptedSocket("#210hel", "lo");
            var cut = Assert.Throws<ScpiTransport.UnexpectedEndOfDataException>(() => new ScpiTcpIpRawSocketTransport(socket).ReadBlock());
            Assert.Equal("hello", Encoding.ASCII.GetString(cut.BlockData.Payload.Take(5).ToArray()));
            Assert.Equal(5, cut.BlockData.BytesToRead);

            // The whole payload came but its terminator did not: reported, not an index error.
            Assert.Equal(new[] { "Block data terminator not received." },
                ScpiBlockData.FromBuffer(Encoding.ASCII.GetBytes("#15hello")).CheckForErrors());
        }
    }
}
