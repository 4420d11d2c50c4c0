/*
 * Shows the logged-in account's expiry, the current IP and location, and the server list, and
 * connects to or disconnects from the selected server through the OVPNConnection created for this
 * page. The list appears unsorted at once and is rebuilt when the ping sort finishes. Each rebuild
 * selects the first server. selected always holds the dictionary of the highlighted item.
 * Connecting stores that server's IP, writes its config and then connects. State and byte-count
 * strings come back through updateStatus and updatebc.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for Dashboard_Page.xaml
    /// </summary>
    public partial class Dashboard_Page : Page
    {
        OVPNConnection conn;
        Dictionary<string, string> selected;

        public Dashboard_Page()
        {
            InitializeComponent();
            conn = new OVPNConnection(this);
            // Program.userinfo is filled by a successful OVPNConnection.ValidateLogin, so this
            // page must be built only after login.
            expirytxt.Text = "Expires: " + Program.userinfo["expiry_date"];
            showlocation(false);
            fillservers(OVPNConnection.GetServerList());
            sortservers();
        }

        async void sortservers()
        {
            // This rebuilds the panel, so a server the user picked before the sort finished is
            // replaced by the first one in the sorted list.
            fillservers(await OVPNConnection.SortByPingAsync());
        }

        void fillservers(Dictionary<string, string>[] servers)
        {
            serverpanel.Children.Clear();
            foreach (var server in servers)
            {
                var item = new ServerItems_UserControl(server["name"], server["flag"], server);
                // A server that could not be pinged has no "ping" key, and its item gets no ping.
                // A value that is not a whole number makes long.Parse throw.
                if (server.ContainsKey("ping"))
                    item.setPing(long.Parse(server["ping"]));
                item.MouseLeftButtonUp += (s, e) => select(item);
                serverpanel.Children.Add(item);
            }
            // With an empty list nothing is selected, and selected keeps its previous value.
            if (serverpanel.Children.Count > 0)
                select((ServerItems_UserControl)serverpanel.Children[0]);
        }

        void select(ServerItems_UserControl item)
        {
            foreach (ServerItems_UserControl i in serverpanel.Children)
                i.ToggleSelect(i == item);
            // The dictionary is read back from the item's Tag, so the cast needs Tag to be the
            // server's Dictionary<string,string>.
            selected = (Dictionary<string, string>)item.Tag;
        }

        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (conn.lstat == "CONNECTED")
            {
                conn.Close();
                conn.setstate("DISCONNECTED");
                showlocation(false);
                return;
            }
            // GetIPDetails(true) looks up this stored IP, so it must be set before the connection
            // reports CONNECTED. SetFile must come before Connect so the file holds this server's
            // config.
            VPN_App.Properties.Settings.Default.serverip = selected["IP"];
            OVPNConnection.SetFile(selected["config"]);
            conn.Connect();
        }

        public void updateStatus(string s)
        {
            statetxt.Text = s;
            connectBtn.Content = s == "CONNECTED" ? "Disconnect" : "Connect";
            // When the network is up this shows the server's location, and otherwise the caller's
            // own. States other than CONNECTED leave the IP and location as they are.
            if (s == "CONNECTED")
                showlocation(conn.IsNetworkAvailable());
        }

        // "in,out" byte counts from the management interface
        public void updatebc(string s)
        {
            string[] b = s.Split(',');
            // For example, "1024,512" shows as "Received: 1024 B   Sent: 512 B".
            bctxt.Text = "Received: " + b[0] + " B   Sent: " + b[1] + " B";
        }

        void showlocation(bool on)
        {
            var d = OVPNConnection.GetIPDetails(on);
            // A null answer, as when the portal can't be reached, keeps the last known IP and
            // location on screen.
            if (d != null)
            {
                Program.CurIp = d["ip"];
                Program.CurLoc = d["country"] + ", " + d["city"];
            }
            iptxt.Text = Program.CurIp;
            loctxt.Text = Program.CurLoc;
        }
    }
}
