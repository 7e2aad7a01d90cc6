/*
 * Shows the message list in a list box, refreshing it once on load and then every 5000 ms; each
 * refresh first lets Program.fetch add new messages to msg, then redraws every entry as date,
 * subnet and text.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CaltaVex
{
    /// <summary>
    /// The main window: shows the messages held and fetches new ones every few seconds
    /// </summary>
    public class MainForm : Form
    {
        private Configuration conf;
        private List<MessageStruct> msg;
        private TCPclient client;

        private ListBox list = new ListBox { Dock = DockStyle.Fill };
        private Timer timer = new Timer { Interval = 5000 };

        public MainForm(Configuration conf, List<MessageStruct> msg)
        {
            this.conf = conf;
            // msg is the same list Main gives the TCPserver, so messages fetched here are also
            // served on.
            this.msg = msg;
            client = new TCPclient(conf);

            Text = "CaltaVex";
            Width = 640;
            Controls.Add(list);

            timer.Tick += (o, e) => refreshList();
            Load += (o, e) => { refreshList(); timer.Start(); };
        }

        private void refreshList()
        {
            Program.fetch(conf, client, msg);

            list.BeginUpdate();
            list.Items.Clear();
            foreach (MessageStruct m in msg)
                list.Items.Add($"{m.datum}  {m.subnet}  {m.text}");
            list.EndUpdate();
        }
    }
}
