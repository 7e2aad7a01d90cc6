/*
 * Checks the TCP exchange and the web post on loopback: a TCPserver answers "$message;N" with a
 * LIST of the items above ID N or "empty", a TCPclient gets null where nothing listens,
 * Program.fetch adds each message once so a second server serves the same reply, and
 * WebComm.fastPHPpost returns the page's reply or a failure value.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CaltaVex;
using Xunit;

namespace tests
{
    public class CaltaVexTests
    {
        const string head = "<?xml version=\"1.0\" encoding=\"WINDOWS-1250\"?><LIST version=\"3.2.1\">",
                     older = "<ITEM ID=\"3\" SUBNET=\"net-a\" DATE=\"2026-12-01 08:00\" PARRENT=\"\" TEXT=\"Dobré ráno\" />",
                     newer = "<ITEM ID=\"7\" SUBNET=\"net-b\" DATE=\"2026-12-02 09:30\" PARRENT=\"3\" TEXT=\"Žluťoučký kůň &amp; &lt;a&gt; &quot;b&quot;\" />";

        /// <summary>
        /// Binding port 0 lets the system choose an unused port, which is read back and released
        /// for the test to use.
        /// </summary>
        static int freePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A Configuration whose server and the server it asks are both on a free port of 127.0.0.1.</summary>
        static Configuration freeConf()
        {
            // The web URL gets its own free port where nothing listens, so the web request in
            // fetch yields nothing that readList adds.
            var conf = new Configuration { openIP = "127.0.0.1", serverIP = "127.0.0.1", webURL = $"http://127.0.0.1:{freePort()}/" };
            // With openPort equal to serverPort, the client asks its own server.
            conf.openPort = conf.serverPort = freePort();
            return conf;
        }

        static List<MessageStruct> twoMessages() => new List<MessageStruct> {
            new MessageStruct { ID = 3, subnet = "net-a", datum = "2026-12-01 08:00", parrent = "", text = "Dobré ráno" },
            new MessageStruct { ID = 7, subnet = "net-b", datum = "2026-12-02 09:30", parrent = "3", text = "Žluťoučký kůň & <a> \"b\"" } };

        [Fact]
        public void server_answers_the_messages_above_N()
        {
            var conf = freeConf();
            new TCPserver(conf, twoMessages());
            var client = new TCPclient(conf);

            // IDs 3 and 7 both lie above 0; above 5 only ID 7 is left, and above 7 nothing, which
            // is answered "empty".
            Assert.Equal(head + older + newer + "</LIST>", client.getListSync("$message;0", "127.0.0.1"));
            Assert.Equal(head + newer + "</LIST>", client.getListSync("$message;5", "127.0.0.1"));
            Assert.Equal("empty", client.getListSync("$message;7", "127.0.0.1"));
            // An empty number is answered like 0.
            Assert.Equal(head + older + newer + "</LIST>", client.getListSync("$message;", "127.0.0.1"));
            // a request longer than one read of the server
            Assert.Equal(head + newer + "</LIST>", client.getListSync("$message;" + new string(' ', 300000) + "5", "127.0.0.1"));
        }

        [Fact]
        public void getListSync_gives_null_where_nothing_listens()
        {
            Assert.Null(new TCPclient(freeConf()).getListSync("$message;0", "127.0.0.1"));
        }

        [Fact]
        public void fetched_messages_are_added_once_and_served_on()
        {
            var confA = freeConf();
            var msgA = twoMessages();
            new TCPserver(confA, msgA);

            var confB = freeConf();
            // B's client asks A's server, so B fetches A's two messages.
            confB.serverPort = confA.openPort;
            var msgB = new List<MessageStruct>();
            var client = new TCPclient(confB);

            Program.fetch(confB, client, msgB);
            Assert.Equal(msgA, msgB);

            // The second fetch asks above ID 7 and gets "empty"; reading A's full list again adds
            // nothing because IDs 3 and 7 are held, so msgB still equals msgA.
            Program.fetch(confB, client, msgB);
            string fromA = client.getListSync("$message;0", "127.0.0.1");
            Program.readList(fromA, msgB);
            Assert.Equal(msgA, msgB);

            var confC = freeConf();
            new TCPserver(confC, msgB);
            // C serving msgB gives A's exact reply, so every field, with the escaped &, <, > and
            // quotes, survives the round trip.
            Assert.Equal(fromA, new TCPclient(confC).getListSync("$message;0", "127.0.0.1"));
        }

        [Fact]
        public void fastPHPpost_gives_the_reply_or_its_failure_value()
        {
            string url = $"http://127.0.0.1:{freePort()}/";
            var page = new HttpListener();
            page.Prefixes.Add(url);
            page.Start();
            Task.Run(() =>
            {
                // The page echoes the body of exactly two posts, then answers no more.
                for (int i = 0; i < 2; i++)
                {
                    var c = page.GetContext();
                    byte[] reply = Encoding.UTF8.GetBytes("přijato " + new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                    c.Response.Close();
                }
            });

            Assert.Equal("přijato message=5", WebComm.fastPHPpost(url, "message", "5"));
            Assert.Equal("přijato message=empty", WebComm.fastPHPpost(url, "message"));

            // Once the page is stopped, a failed post gives "empty" where a value was passed and
            // null where none was.
            page.Stop();
            Assert.Equal("empty", WebComm.fastPHPpost(url, "message", "5"));
            Assert.Null(WebComm.fastPHPpost(url, "message"));
        }
    }
}
