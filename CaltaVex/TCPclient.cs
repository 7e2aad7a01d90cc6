using System;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Net;

namespace CaltaVex
{
    /// <summary>
    /// The TCP that do the job from client side
    /// </summary>
    public class TCPclient
    {

        private Configuration conf;

        public bool connected = false;
        public string status = "-";

        public TCPclient(Configuration conf) { this.conf = conf; }

        /// <summary>
        /// Sends the command to the server at the given address and waits up to five seconds for the connection.
        /// </summary>
        /// <param name="command">The command that will be sent.</param>
        /// <param name="address">The IP address of the server.</param>
        /// <returns>The response without its trailing ';', or null on failure.</returns>
        internal string getListSync(string command, string address)
        {
            Socket sender = null;
            try
            {
                // Create a TCP/IP socket.
                sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 5000);
                sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);
                
                
                // Connect the socket to the remote endpoint. Catch any errors.

                IAsyncResult result = sender.BeginConnect(IPAddress.Parse(address), conf.serverPort, null, null);

                // The Connected check below, not the wait's result, decides whether to go on.
                result.AsyncWaitHandle.WaitOne(5000, true);

                // After five seconds without a completed connect, give up with null instead of
                // blocking in Send.
                if(!sender.Connected){
                    sender.Close();
                    return null;
                }

                // Encode the data string into a byte array.
                byte[] msg = System.Text.Encoding.GetEncoding(1250).GetBytes(command);

                // Send the data through the socket.
                sender.Send(msg);
                
                // Receive the response from the remote device.
                byte[] bytes = new byte[TCPserver.StateObject.BufferSize];

                // Blocks up to the five-second receive timeout; a timeout throws and ends in the
                // null return.
                int bytesRec = sender.Receive(bytes);
                // Brief pauses let the rest of a reply arrive, since Available only counts bytes
                // already buffered.
                System.Threading.Thread.Sleep(30);

                // The same code page 1250 is used for sending and receiving, so both sides must
                // agree on it.
                string response = System.Text.Encoding.GetEncoding(1250).GetString(bytes, 0, bytesRec);

                while (sender.Available > 0)
                {
                    bytesRec = sender.Receive(bytes);
                    response += System.Text.Encoding.GetEncoding(1250).GetString(bytes, 0, bytesRec);
                    System.Threading.Thread.Sleep(50);
                }

                sender.Close();

                // A reply of exactly "-;-;" is collapsed to ";", which the next step turns into an
                // empty string.
                if (response == "-;-;") response = ";";
                // Drops only one trailing separator, e.g. "a;b;" becomes "a;b".
                if (response.EndsWith(";")) response = response.Substring(0, response.Length - 1);


                return response;

            }
            catch (Exception)
            {
                sender?.Close();
                return null;
            }

        }


    }

}
