/*
 * Runs a TCP server that answers "$message" requests with an XML list of messages newer than a
 * given ID. The constructor reads the address and port from the Configuration, wires the private
 * handlers into the events and starts an asynchronous accept. Each accepted socket gets a
 * StateObject, whose receives append text to its StringBuilder. When no more bytes are waiting,
 * dataRead builds the reply and writeData sends it. The socket is then closed, unless the client
 * is flagged as a scanner, in which case receiving resumes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace CaltaVex
{
    internal class TCPserver
    {
        /// <summary>
        /// Connection states, rebuilt on every accept so that only entries whose socket exists and
        /// is connected or flagged as a scanner survive.
        /// </summary>
        internal List<StateObject> sos = new List<StateObject>();

        private Configuration conf = null;
        private List<MessageStruct> msg = null;

        public string NetIP;
        public int NetPort;

        private TcpListener tcl = null;

        public class StateObject
        {
            /// <summary>
            /// Each receive reads at most this many bytes (256 KiB) into buffer.
            /// </summary>
            public const int BufferSize = 262144;

            public Socket workSocket = null;
            /// <summary>
            /// When true, the socket stays open after a request is answered and another receive is
            /// started.
            /// </summary>
            public bool isScanner = false;
            public string scannerAddress = "";

            public byte[] buffer = new byte[BufferSize];

            /// <summary>
            /// Collects the decoded text of every receive on this connection, and dataRead reads
            /// the whole of it.
            /// </summary>
            public StringBuilder sb = new StringBuilder();
        }

        /// <summary>
        /// The delegates behind these events are also passed as completion callbacks to the Begin
        /// calls, so every handler added to an event runs on each completion.
        /// </summary>
        private AsyncCallback connCameCallback;
        public event AsyncCallback connCame
        {
            add => this.connCameCallback += value;
            remove => this.connCameCallback -= value;
        }

        private AsyncCallback dataRecdCallback;
        public event AsyncCallback dataRecd
        {
            add => this.dataRecdCallback += value;
            remove => this.dataRecdCallback -= value;
        }

        private AsyncCallback dataWrittenCallback;
        public event AsyncCallback dataWritten
        {
            add => this.dataWrittenCallback += value;
            remove => this.dataWrittenCallback -= value;
        }

        private AsyncCallback fileWrittenCallback;
        public event AsyncCallback fileWritten
        {
            add => this.fileWrittenCallback += value;
            remove => this.fileWrittenCallback -= value;
        }

        public TCPserver(Configuration confI, List<MessageStruct> msgI)
        {
            try
            {
                conf = confI;
                msg = msgI;

                NetIP = conf.openIP;
                NetPort = conf.openPort;

                this.connCame += this.OPENserver_connCame;
                this.dataRecd += this.OPENserver_dataRecd;
                this.dataWritten += this.OPENserver_dataWritten;
                this.fileWritten += this.OPENserver_fileWritten;

                // "*" binds to all interfaces, otherwise the text must parse as an IP address; any
                // exception in this block is caught and discarded, so construction does not throw.
                tcl = new TcpListener(NetIP == "*" ? IPAddress.Any : IPAddress.Parse(NetIP), NetPort);
                tcl.ExclusiveAddressUse = false;
                tcl.Start();
                // The listener is passed as async state, and accepting continues from
                // OPENserver_connCame.
                tcl.BeginAcceptSocket(this.connCameCallback, tcl);
            }
            catch { }
        }

        private void dataRead(StateObject so)
        {
            string content = so.sb.ToString();

            // Receives go into a fresh buffer from here on.
            so.buffer = new byte[StateObject.BufferSize];

            // Only text starting with '$' is handled; anything else gets no reply.
            if (content[0] == '$')
            {
                if (content.StartsWith("$message"))
                {
                    string oStarter = "<?xml version=\"1.0\" encoding=\"WINDOWS-1250\"?>" +
                                      "<LIST version=\"3.2.1\">",
                           oTerminator = "</LIST>";

                    // "$message;42" leaves "42"; without a semicolon IndexOf gives -1, so the
                    // whole text is kept.
                    content = content.Substring(content.IndexOf(';') + 1);

                    string oText = "";

                    foreach (MessageStruct m in msg)
                    {
                        // Only IDs above the parsed value are listed: with IDs 41, 42 and 43 and
                        // "42", only 43 is sent.
                        if (m.ID > conf.tryParseInt(content))
                            oText += $"<ITEM ID=\"{m.ID}\" SUBNET=\"{xmlEscape(m.subnet)}\" DATE=\"{m.datum}\" PARRENT=\"{xmlEscape(m.parrent)}\" TEXT=\"{xmlEscape(m.text)}\" />";
                    }

                    string oData;

                    if (oText != "")
                    {
                        oData = oStarter + oText + oTerminator;
                    }
                    else
                        oData = "empty";

                    // The reply, XML or "empty", is terminated by ';' and encoded in code page
                    // 1250, the same encoding used to decode requests.
                    writeData(so, Encoding.GetEncoding(1250).GetBytes(oData + ";"));
                }
            }
        }

        private void OPENserver_connCame(IAsyncResult ar)
        {
            try
            {
                StateObject so = new StateObject();

                //pozbyvani pokud prazdne
                List<StateObject> lSos = new List<StateObject>();

                foreach (StateObject sol in sos)
                {
                    // Sockets that are gone or disconnected are dropped, but scanner entries are
                    // kept while their socket exists.
                    if (sol.workSocket != null && (sol.workSocket.Connected || sol.isScanner))
                    {
                        lSos.Add(sol);
                    }
                }

                sos = lSos;
                sos.Add(so);

                so.workSocket = tcl.EndAcceptSocket(ar);
                // The next accept is started before this client is read, so further clients can
                // connect meanwhile.
                tcl.BeginAcceptSocket(connCameCallback, tcl);

                so.workSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, 0,
                                        dataRecdCallback, so);
            }
            catch (Exception) { tcl.BeginAcceptSocket(connCameCallback, tcl); }
        }

        private void OPENserver_dataRecd(IAsyncResult ar)
        {
            try
            {
                Thread.Sleep(5);
                StateObject so = (StateObject)ar.AsyncState;

                int bytesRead = so.workSocket.EndReceive(ar);

                // A zero-byte read means the peer closed the connection.
                if (bytesRead == 0)
                {so.workSocket.Close(); return;}
                else 
                {
                    // Carriage returns are removed, so "\r\n" line ends arrive as "\n".
                    string cont = Encoding.GetEncoding(1250)
                                .GetString(so.buffer, 0, bytesRead).Replace("\r", "");

                    so.sb.Append(cont);
                }

                // No bytes waiting is taken as the end of the request.
                if (so.workSocket.Available == 0)
                {
                    dataRead(so);

                    if (!so.isScanner)
                        so.workSocket.Close();
                    else
                        so.workSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, 0,
                            dataRecdCallback, so);
                }
                else
                {
                    so.workSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, 0,
                        dataRecdCallback, so);
                }
            }
            catch (Exception) { }
        }

        private void OPENserver_dataWritten(IAsyncResult ar)
        {
            StateObject so = (StateObject)ar.AsyncState;

                // Send failures are ignored here, so writeData callers see no exception from them.
                try { so.workSocket.EndSend(ar); } catch (Exception) { }
        }

        private void OPENserver_fileWritten(IAsyncResult ar)
        {
            StateObject so = (StateObject)ar.AsyncState;

                // Unlike OPENserver_dataWritten, an exception from EndSend here is not caught.
                so.workSocket.EndSend(ar);
        }

        public void writeData(StateObject so, byte[] dtToSend)
        {
            // Waiting on the handle blocks the caller until the send completes; EndSend still runs
            // in the dataWritten handlers.
            so.workSocket.BeginSend(dtToSend, 0, dtToSend.Length, 0,
                dataWrittenCallback, so).AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Replaces &lt;, &gt;, &amp;, " and ' with XML entities so the values fit inside quoted
        /// attributes.
        /// </summary>
        internal string xmlEscape(string t) => SecurityElement.Escape(t);
    }
}
