using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BE
{
    /// <summary>
    /// Connects to one peer over TCP and waits at most five seconds for each connect, send or
    /// receive before returning a status.
    /// </summary>
    public class WifiConnection
    {
        static Socket tcpListener;
        static string targetName;
        static IPAddress connected;
        static int listenerPort = 2055; // for connection
        private const int TIMEOUT_MILLISECONDS = 5000;
        private const int MAX_BUFFER_SIZE = 2048;
        /// <summary>
        /// Shared by every instance, so only one connect, send or receive should wait on it at a
        /// time.
        /// </summary>
        private static ManualResetEvent _clientDone = new ManualResetEvent(false);
        public bool IsConnected { get; private set; }
        static IPEndPoint p;
        private System.Net.Sockets.Socket _socket;
        private System.Net.Sockets.Socket udpSocket;
        // A receive that timed out and still runs; the next Receive takes its data.
        private SocketAsyncEventArgs pendingReceive;
        private static Socket soc;
        private static Stream stream;
        private static StreamReader sr;
        private static StreamWriter sw;
        /// <summary>
        /// The result status is always success. The message holds the SocketError name, such as
        /// "Success", if the connect finished within five seconds, and stays empty otherwise.
        /// </summary>
        public SendReceiveStatus Connect(string hostName)
        {
            string errorString = string.Empty;
            // The port comes from listenerPort, which Disconnect sets back to 2055.
            DnsEndPoint hostEntry = new DnsEndPoint(hostName, listenerPort);
            // hostName is PC ID
            // Create a stream socket
            this.pendingReceive = null;
            this._socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

            SocketAsyncEventArgs socketEventArg = new SocketAsyncEventArgs();
            socketEventArg.RemoteEndPoint = hostEntry;

            // Inline event handler for the Completed event.
            // Note: This event handler was implemented inline in order to make this method self-contained.
            EventHandler<SocketAsyncEventArgs> completed = new EventHandler<SocketAsyncEventArgs>(delegate (object s, SocketAsyncEventArgs e)
            {
                errorString = e.SocketError.ToString();
                // Unblock the UI thread
                _clientDone.Set();
            });
            socketEventArg.Completed += completed;

            // Make an asynchronous Connect request over the socket
            _clientDone.Reset();
            // The wait below is reset before this call, so an earlier Set cannot end it too soon.
            // False means it finished at once, such as an unknown host, and Completed is not raised.
            if (!_socket.ConnectAsync(socketEventArg))
                completed(_socket, socketEventArg);

            // Block the UI thread for a maximum of TIMEOUT_MILLISECONDS milliseconds.
            // If no response comes back within this time then proceed
            _clientDone.WaitOne(TIMEOUT_MILLISECONDS);
            // This is set even when the wait timed out or the connect reported an error.
            this.IsConnected = true;
            return new SendReceiveStatus(Status.success, errorString);
        }

        /// <summary>
        /// Any exception during the reset gives false. Fields cleared before the exception stay
        /// cleared.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                connected = null;
                targetName = string.Empty;
                listenerPort = 2055;
                tcpListener.Dispose();
                tcpListener = null;
                this.IsConnected = false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The response is the received text, the SocketError name, "Operation Timeout" if nothing
        /// completed in five seconds, or "Socket is not initialized". The status is always success.
        /// </summary>
        public SendReceiveStatus Receive(IAsyncResult ar)
        {
            string response = "Operation Timeout";

            // We are receiving over an established socket connection
            if (this._socket != null)
            {
                // Create SocketAsyncEventArgs context object
                System.Net.Sockets.SocketAsyncEventArgs socketEventArg = new System.Net.Sockets.SocketAsyncEventArgs();
                // A read takes at most MAX_BUFFER_SIZE (2048) bytes, so longer messages take more
                // than one call.
                socketEventArg.RemoteEndPoint = this._socket.RemoteEndPoint;

                // Setup the buffer to receive the data
                socketEventArg.SetBuffer(new Byte[MAX_BUFFER_SIZE], 0, MAX_BUFFER_SIZE);

                // Inline event handler for the Completed event.
                // Note: This event handler was implemented inline in order 
                // to make this method self-contained.
                EventHandler<SocketAsyncEventArgs> completed = new EventHandler<SocketAsyncEventArgs>(delegate (object s, SocketAsyncEventArgs e)
                {
                    if (e.SocketError == SocketError.Success)
                    {
                        // Retrieve the data from the buffer
                        response = Encoding.UTF8.GetString(e.Buffer, e.Offset, e.BytesTransferred);
                        // This removes NUL characters at both ends of the decoded text.
                        response = response.Trim('\0');
                    }
                    else
                    {
                        response = e.SocketError.ToString();
                    }

                    // Kept with the operation for the next call, when this one has timed out.
                    e.UserToken = response;
                    _clientDone.Set();
                });
                socketEventArg.Completed += completed;

                // Sets the state of the event to nonsignaled, causing threads to block
                _clientDone.Reset();

                // Make an asynchronous Receive request over the socket, unless one that timed out
                // still runs. False means it finished at once and Completed is not raised.
                SocketAsyncEventArgs running = this.pendingReceive ?? socketEventArg;
                if (running == socketEventArg && !this._socket.ReceiveAsync(socketEventArg))
                    completed(this._socket, socketEventArg);

                // Block the UI thread for a maximum of TIMEOUT_MILLISECONDS milliseconds.
                // If no response comes back within this time then proceed
                if (running.UserToken == null)
                    _clientDone.WaitOne(TIMEOUT_MILLISECONDS);
                string result = running.UserToken as string;
                this.pendingReceive = result == null ? running : null;
                response = result ?? response;
            }
            else
            {
                response = "Socket is not initialized";
            }

            return new SendReceiveStatus(Status.success, response);
        }
        public void Close()
        {
            if (this._socket != null)
            {
                this._socket.Dispose();
                this._socket = null;
                this.IsConnected = false;
            }
        }
        /// <summary>
        /// The response is the SocketError name when the send completes within five seconds.
        /// Otherwise it is "Operation Timeout", or "Socket is not initialized" when Connect has not
        /// run.
        /// </summary>
        public SendReceiveStatus Send(string data)
        {
            string response = "Operation Timeout";

            // We are re-using the _socket object initialized in the Connect method
            if (this._socket != null)
            {
                // Create SocketAsyncEventArgs context object
                System.Net.Sockets.SocketAsyncEventArgs socketEventArg = new System.Net.Sockets.SocketAsyncEventArgs();

                // Set properties on context object
                socketEventArg.RemoteEndPoint = this._socket.RemoteEndPoint;
                socketEventArg.UserToken = null;

                // Inline event handler for the Completed event.
                // Note: This event handler was implemented inline in order 
                // to make this method self-contained.
                EventHandler<SocketAsyncEventArgs> completed = new EventHandler<SocketAsyncEventArgs>(delegate (object s, SocketAsyncEventArgs e)
                {
                    response = e.SocketError.ToString();
                    // Unblock the UI thread
                    _clientDone.Set();
                });
                socketEventArg.Completed += completed;

                // Add the data to be sent into the buffer
                byte[] payload = Encoding.UTF8.GetBytes(data);

                // UTF-8 length in bytes, not characters. For example, "é" gives 2 bytes.
                socketEventArg.SetBuffer(payload, 0, payload.Length);

                // Sets the state of the event to nonsignaled, causing threads to block
                _clientDone.Reset();

                // Make an asynchronous Send request over the socket; false means it finished at once
                // and Completed is not raised.
                if (!this._socket.SendAsync(socketEventArg))
                    completed(this._socket, socketEventArg);

                // Block the UI thread for a maximum of TIMEOUT_MILLISECONDS milliseconds.
                // If no response comes back within this time then proceed
                _clientDone.WaitOne(TIMEOUT_MILLISECONDS);
            }
            else
            {
                response = "Socket is not initialized";
            }

            return new SendReceiveStatus(Status.success, response);
        }
        /// <summary>
        /// Blocks the calling thread until Enter is pressed, then sends without end, so it never
        /// returns.
        /// </summary>
        public void udpSender()
        {
            System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient();

            // multicast group address the messages are sent to
            System.Net.IPAddress multicastaddress = System.Net.IPAddress.Parse("239.0.0.222");

            // join multicast group
            udpClient.JoinMulticastGroup(multicastaddress);

            // creating end point
            System.Net.IPEndPoint remoteep = new System.Net.IPEndPoint(multicastaddress, 2222);

            byte[] data = null;

            // start sending messages
            Console.WriteLine("Press ENTER to start sending messages");
            Console.ReadLine();

            int i = 0;

            while (true)
            {
                // UTF-16 encoding gives two bytes per digit, so 12 is sent as 4 bytes.
                data = Encoding.Unicode.GetBytes(i.ToString());
                udpClient.Send(data, data.Length, remoteep);
                i++;
            }
        }
    }
}
