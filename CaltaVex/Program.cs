using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace CaltaVex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Configuration conf = new Configuration();
            List<MessageStruct> msg = new List<MessageStruct>();
            new TCPserver(conf, msg);

            Application.EnableVisualStyles();
            Application.Run(new MainForm(conf, msg));
        }

        /// <summary>
        /// Asks the web page and the other copy's server for the messages above the highest ID held, and adds them to msg.
        /// </summary>
        internal static void fetch(Configuration conf, TCPclient client, List<MessageStruct> msg)
        {
            string lastID = (msg.Count == 0 ? 0 : msg.Max(m => m.ID)).ToString();

            readList(WebComm.fastPHPpost(conf.webURL, "message", lastID), msg);
            readList(client.getListSync("$message;" + lastID, conf.serverIP), msg);
        }

        /// <summary>
        /// Adds each ITEM of a LIST reply whose ID is not held yet; "empty", null or any other reply adds nothing.
        /// </summary>
        internal static void readList(string reply, List<MessageStruct> msg)
        {
            if (reply == null || !reply.StartsWith("<")) return;

            foreach (XElement e in XDocument.Parse(reply).Root.Elements("ITEM"))
            {
                int id = (int)e.Attribute("ID");
                if (!msg.Exists(m => m.ID == id))
                    msg.Add(new MessageStruct { ID = id, subnet = (string)e.Attribute("SUBNET"), datum = (string)e.Attribute("DATE"),
                                                parrent = (string)e.Attribute("PARRENT"), text = (string)e.Attribute("TEXT") });
            }
        }
    }
}
