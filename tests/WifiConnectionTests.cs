/*
 * Tests WifiConnection against a loopback TcpListener on port 2055 that stands in for the peer,
 * and a UdpClient in a multicast group that catches the UDP sender's datagrams. WithPeer starts
 * the listener before a TCP test and stops it afterwards, and Read pulls an exact byte count from
 * the accepted stream. Each connection calls Connect before the listener accepts, because the
 * handshake completes into the listen backlog. The checks cover UTF-8 round trips, the 2048-byte
 * limit on one receive, error messages that come with success status, Close, Disconnect and the
 * counter datagrams.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BE.Tests
{
    // Every test stays in this one class, so xunit runs them one after another: _clientDone is
    // shared by every WifiConnection.
    public class WifiConnectionTests
    {
        // The peer (the PC) is another program; a loopback listener on port 2055 plays it here.
        private static void WithPeer(Action<TcpListener> test)
        {
            // Connect("localhost") is expected to land on this listener, so its port must match
            // the one WifiConnection dials.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 2055);
            listener.Start();
            try
            {
                test(listener);
            }
            finally
            {
                // Stopping in finally frees port 2055 even when an assertion throws, so the next
                // test can bind it again.
                listener.Stop();
            }
        }

        private static string Read(NetworkStream stream, int byteCount)
        {
            byte[] buffer = new byte[byteCount];
            stream.ReadTimeout = 5000;
            // A read of 0 bytes means the connection closed, so the loop ends instead of spinning.
            for (int read = 0, count = 1; read < byteCount && count > 0; read += count)
            {
                // A read may return fewer bytes than asked, so the offset grows by each count;
                // with byteCount 12 and a first read of 5, the next read asks for 7 at offset 5.
                count = stream.Read(buffer, read, byteCount - read);
            }
            return Encoding.UTF8.GetString(buffer);
        }

        [Fact]
        public void RoundTripSendsAndReceivesUtf8Text()
        {
            WithPeer(listener =>
            {
                WifiConnection connection = new WifiConnection();
                Assert.Equal("Success", connection.Connect("localhost").Message);
                Assert.True(connection.IsConnected);
                // Accepting only after Connect works because the connection already waits in the
                // listener's backlog.
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    Assert.Equal("Success", connection.Send("hello ").Message);
                    Assert.Equal("Success", connection.Send("wörld").Message);
                    // The two sends arrive as one stream of 12 bytes, since 'ö' takes 2 bytes in
                    // UTF-8.
                    Assert.Equal("hello wörld", Read(stream, Encoding.UTF8.GetByteCount("hello wörld")));

                    byte[] reply = Encoding.UTF8.GetBytes("réponse");
                    stream.Write(reply, 0, reply.Length);
                    SendReceiveStatus received = connection.Receive(null);
                    Assert.Equal(Status.success, received.Status);
                    Assert.Equal("réponse", received.Message);

                    // Data that comes after a receive timed out goes to the next Receive.
                    Assert.Equal("Operation Timeout", connection.Receive(null).Message);
                    stream.Write(reply, 0, reply.Length);
                    Assert.Equal("réponse", connection.Receive(null).Message);
                }
            });
        }

        [Fact]
        public void ErrorsAreReportedInTheMessageWithSuccessStatus()
        {
            WifiConnection connection = new WifiConnection();
            Assert.Equal("Socket is not initialized", connection.Send("hello").Message);
            Assert.Equal("Socket is not initialized", connection.Receive(null).Message);

            // No listener runs in this test, so the connect is refused, yet the status is still
            // success and only the message names the error.
            SendReceiveStatus refused = connection.Connect("localhost");
            Assert.Equal(Status.success, refused.Status);
            Assert.Equal("ConnectionRefused", refused.Message);
            // The lookup fails at once, without raising Completed.
            Assert.Equal("HostNotFound", connection.Connect("no.such.host.invalid").Message);
        }

        [Fact]
        public void ReceiveTakesAtMost2048BytesACall()
        {
            WithPeer(listener =>
            {
                WifiConnection connection = new WifiConnection();
                Assert.Equal("Success", connection.Connect("localhost").Message);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    string reply = new string('a', 2048) + new string('b', 100);
                    // The text is all ASCII, so reply.Length equals its 2148 bytes; the first
                    // receive stops at 2048 'a's and the second gets the 100 'b's.
                    peer.GetStream().Write(Encoding.UTF8.GetBytes(reply), 0, reply.Length);
                    Assert.Equal(new string('a', 2048), connection.Receive(null).Message);
                    Assert.Equal(new string('b', 100), connection.Receive(null).Message);
                }
            });
        }

        [Fact]
        public void CloseEndsTheConnection()
        {
            WithPeer(listener =>
            {
                WifiConnection connection = new WifiConnection();
                connection.Connect("localhost");
                connection.Close();
                // Close alone is enough to make IsConnected false.
                Assert.False(connection.IsConnected);
            });
        }

        [Fact]
        public void DisconnectGivesFalseAndConnectStillReachesPort2055()
        {
            WithPeer(listener =>
            {
                WifiConnection connection = new WifiConnection();
                // Disconnect with no connection made gives false and leaves the object able to
                // connect afterwards.
                Assert.False(connection.Disconnect());
                Assert.Equal("Success", connection.Connect("localhost").Message);
            });
        }

        [Fact]
        public void UdpSenderSendsTheCounterToTheGroup()
        {
            IPAddress group = IPAddress.Parse("239.0.0.222");
            using (UdpClient receiver = new UdpClient(2222))
            {
                receiver.JoinMulticastGroup(group);
                receiver.Client.ReceiveTimeout = 5000;
                Console.SetIn(new StringReader(Environment.NewLine));
                // udpSender never returns, so it runs on its own thread until the test aborts it.
                Thread sender = new Thread(new WifiConnection().udpSender);
                sender.Start();
                try
                {
                    IPEndPoint from = null;
                    foreach (string expected in new[] { "0", "1", "2" })
                    {
                        // Each datagram is decoded as UTF-16 and must hold the next counter value;
                        // the 5000 ms ReceiveTimeout makes Receive throw instead of hanging if
                        // nothing arrives.
                        Assert.Equal(expected, Encoding.Unicode.GetString(receiver.Receive(ref from)));
                    }
                }
                finally
                {
                    // Aborting in finally stops the endless sender even when an assertion failed.
                    sender.Abort();
                }
            }
        }
    }
}
