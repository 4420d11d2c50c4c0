using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Portal;
using VPN_App;
using Xunit;
using Settings = VPN_App.Properties.Settings;

namespace Tests
{
    // One class: the jobs share OVPNConnection's and Settings' static state.
    public class JobTests : IDisposable
    {
        const string User = "demo@example.com", Pass = "demo123";
        readonly PortalServer portal;

        public JobTests()
        {
            int port = FreePort();
            portal = new PortalServer($"http://127.0.0.1:{port}/");
            Settings.Default.panel_url = $"http://127.0.0.1:{port}";
        }

        public void Dispose() => portal.Dispose();

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // portal can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void SetFile_writes_the_management_line_then_the_config_to_one_file()
        {
            OVPNConnection.SetFile("client\r\nremote 127.0.0.2 1194");
            string path = Configs.tempPath;
            // The management line ends with a space before CRLF. A second SetFile reuses the same
            // path and replaces its contents rather than appending.
            Assert.Equal("management 127.0.0.1 8888 \r\nclient\r\nremote 127.0.0.2 1194", File.ReadAllText(path));

            OVPNConnection.SetFile("client\r\nremote 127.0.0.3 1194");
            Assert.Equal(path, Configs.tempPath);
            Assert.Equal("management 127.0.0.1 8888 \r\nclient\r\nremote 127.0.0.3 1194", File.ReadAllText(path));
        }

        [Fact]
        public void Login_keeps_servers_account_auth_file_and_user()
        {
            Assert.Equal("success", OVPNConnection.ValidateLogin(User, Pass));

            // The servers are sorted by IP so the check does not depend on the order the portal
            // lists them in.
            Assert.Equal(new[] { "0.0.0.0", "127.0.0.2", "127.0.0.3" }, OVPNConnection.GetServerList().Select(s => s["IP"]).OrderBy(ip => ip));
            Assert.Equal("2027-12-31", Program.userinfo["expiry_date"]);
            // The auth file holds the email on its first line and the password on its second.
            Assert.Equal(new[] { User, Pass }, File.ReadAllLines(Configs.authFile));
            Assert.Equal(User, Settings.Default.panel_user);
        }

        [Fact]
        public void Login_refused_returns_the_portal_message()
        {
            Assert.Equal("Wrong email or password", OVPNConnection.ValidateLogin(User, "wrong"));
            Assert.Equal("Please enter your email and password", OVPNConnection.ValidateLogin("", Pass));
        }

        [Fact]
        public void Location_of_the_caller_of_the_server_or_none()
        {
            var own = OVPNConnection.GetIPDetails();
            // With no ip in the query, the portal looks up the request's remote address, which is
            // the test's own loopback.
            Assert.Equal("127.0.0.1", own["ip"]);
            Assert.Equal("Amsterdam", own["city"]);

            Settings.Default.serverip = "127.0.0.2";
            var server = OVPNConnection.GetIPDetails(true);
            Assert.Equal("127.0.0.2", server["ip"]);
            Assert.Equal("Germany", server["country"]);

            // Nothing listens on this fresh free port, so the failed request gives null instead of
            // throwing.
            Settings.Default.panel_url = $"http://127.0.0.1:{FreePort()}";
            Assert.Null(OVPNConnection.GetIPDetails());
        }

        [Fact]
        public async System.Threading.Tasks.Task Servers_sorted_by_ping()
        {
            Assert.Equal("success", OVPNConnection.ValidateLogin(User, Pass));

            var sorted = await OVPNConnection.SortByPingAsync();

            Assert.Equal(3, sorted.Length);
            // Only the first two servers have pings, and those must be in ascending order.
            var pings = sorted.Take(2).Select(s => int.Parse(s["ping"])).ToArray();
            Assert.Equal(pings.OrderBy(p => p), pings);
            // 0.0.0.0 can't be pinged (and sends nothing): it has no ping and comes last, not first.
            Assert.Equal("0.0.0.0", sorted[2]["IP"]);
            Assert.False(sorted[2].ContainsKey("ping"));
        }
    }
}
