/*
 * Logs in against the panel's web API, keeps the server list it returns, and runs openvpn.exe as a
 * child process for the current config. Connect kills any running openvpn and starts a new one
 * with the temp config and auth files from Configs. It then starts a thread that builds a Manager
 * on the management port that the config names. setstate and setBytes marshal status text onto the
 * UI dispatcher for the owning Dashboard_Page. ValidateLogin has to succeed before sorting servers
 * or connecting, because it fills the server list and writes the auth file.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System;
using System.Net.Cache;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
namespace VPN_App
{
    public class OVPNConnection
    {
        /// <summary>
        /// Static, so the list from the last successful login is shared by every instance;
        /// SortByPingAsync adds a "ping" entry to these same dictionaries.
        /// </summary>
        static Dictionary<string, string>[] servers;
        Thread statThread;
        Manager mng;
        public string lstat;
        private IPAddress _gatewayIpAddress, _unicastIpAddress;
        Process op;
        Dashboard_Page caller;

        public OVPNConnection(Dashboard_Page t)
        {
            caller = t;
            // IsNetworkAvailable treats either of these IPv4 addresses on an interface as the
            // tunnel being up.
            _gatewayIpAddress = IPAddress.Parse("10.8.0.1");
            _unicastIpAddress = IPAddress.Parse("10.8.0.0");
        }

        public static void SetFile(string config)
        {
            Configs.setFile(config);
        }

        public bool IsNetworkAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool hasGateway = false, hasUnicast = false;
                if (n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    if (GetIpFromGatewayAddresses(n).Contains(_gatewayIpAddress))
                        hasGateway = true;
                    if (GetIpFromUnicastAddresses(n).Contains(_unicastIpAddress))
                        hasUnicast = true;
                }
                if (hasGateway || hasUnicast)
                    return true;
            }

            return false;
        }

        private static IEnumerable<IPAddress> GetIpFromGatewayAddresses(NetworkInterface nic)
        {
            return (from ip in nic.GetIPProperties().GatewayAddresses where ip.Address.AddressFamily == AddressFamily.InterNetwork select ip.Address);
        }

        private static IEnumerable<IPAddress> GetIpFromUnicastAddresses(NetworkInterface nic)
        {
            return (from ip in nic.GetIPProperties().UnicastAddresses where ip.Address.AddressFamily == AddressFamily.InterNetwork select ip.Address);
        }

        public void setBytes(string s)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() => caller.updatebc(s)));
        }

        public void setstate(string s)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() => caller.updateStatus(s)));
            // lstat changes at once, while the page's label changes later, when the dispatcher
            // runs the queued call.
            lstat = s;
        }

        /// <summary>
        /// Needs Configs.tempPath and Configs.authFile already written by SetFile and
        /// ValidateLogin; being async void, the caller cannot await it or catch its exceptions.
        /// </summary>
        public async void Connect()
        {
            if(op!=null)
            {
                this.Close();
            }
            // Every process named openvpn is killed, not only one started here, and this runs on a
            // pool thread so the calling thread is not blocked.
            await Task.Run(() => KillBeforeStarting());
            op = new Process();
            op.StartInfo.CreateNoWindow = true;
            op.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            op.EnableRaisingEvents = true;
            // The event name after --service is the same named event that Close opens and sets.
            op.StartInfo.Arguments = $"--config \"{Configs.tempPath}\" --auth-user-pass \"{Configs.authFile}\" --service VpnAppEvent 0 ";
            op.StartInfo.FileName = "openvpn.exe";
            op.StartInfo.Verb = "runas";
            op.StartInfo.WorkingDirectory = System.IO.Directory.GetCurrentDirectory() + "\\Resources\\";
            op.Start();
            // Status runs on its own thread, so the Manager calls it makes do not run on the
            // caller's thread.
            statThread = new Thread(Status);
            statThread.Start();
        }

        public void Status()
        {
            try
            {
                // Host and port match the management line that Configs.setFile adds; any exception
                // here, including from the two calls below, is only written to the console and the
                // thread ends.
                mng = new Manager("127.0.0.1", 8888, null, null, null, "C:\\Program Files\\OpenVPN\\bin\\openvpn.exe",this);
                mng.GetState();
                mng.ByteCount();
            }
            catch (Exception e)
            {
                Console.WriteLine("Mng error" + e.Message + " \n " + e.StackTrace);
            }
        }

        public void Close()
        {
            // If a step throws, for example OpenExisting when no event of that name exists, the
            // later steps are skipped and op keeps its value.
            try {
                mng?.Dispose();
                statThread.Abort();
                var ev = EventWaitHandle.OpenExisting("VpnAppEvent");
                ev.Set();
                op = null;
            }catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static Dictionary<string,string> GetIPDetails(bool on=false)
        {
            try
            {
                // With on true the request asks about the configured server IP, otherwise no ip
                // parameter is sent; any network or JSON failure returns null instead of throwing.
                string s = on ? $"?ip={VPN_App.Properties.Settings.Default.serverip}" : "";
                string url = VPN_App.Properties.Settings.Default.panel_url + "/api/geoip/index.php" + s;
                Dictionary<string, string> r = null;
                using (var client = new WebClient())
                {
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    r = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        client.DownloadString(url));
                    client.Dispose();
                }
                return r;
            }catch(Exception)
            {
                return null;
            }
        }

        public static string ValidateLogin(string u, string p)
        {
            using (var client = new WebClient())
            {
                string url = $"{VPN_App.Properties.Settings.Default.panel_url}/api/AppController/login";

                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Null credentials become empty strings, and both are percent-escaped for form
                // encoding, so "a&b" is sent as "a%26b".
                string buffer = $"email={Uri.EscapeDataString(u ?? "")}&user_pass={Uri.EscapeDataString(p ?? "")}";
                JObject obj = JObject.Parse(client.UploadString(url, "POST", buffer));
                // Casting the token to string gives "True" for both a JSON true and the string
                // "True"; network and JSON parse errors are not caught and reach the caller.
                if ((string)obj["success"] == "True")
                {
                    VPN_App.Properties.Settings.Default.panel_user = u;
                    VPN_App.Properties.Settings.Default.panel_pass = p;
                    VPN_App.Properties.Settings.Default.serv_user = u;
                    VPN_App.Properties.Settings.Default.serv_pass = p;
                    Program.userinfo = obj["users_expiry_date"].ToObject<Dictionary<string, string>>();
                    servers = obj["server"].ToObject<Dictionary<string, string>[]>();
                    // setAuth writes a new credential file and saves Settings, which persists the
                    // four values set above.
                    Configs.setAuth(u,p);
                    return "success";
                }
                else
                    return (string)obj["message"];
            }
        }

        public static void KillBeforeStarting()
        {
            foreach (Process p in Process.GetProcessesByName("openvpn"))
                p.Kill();
        }

        public static bool InternetCheck()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    var pingReply = ping.Send("www.google.com");
                    // Any reply other than Success returns false, as does any exception, such as a
                    // failed name lookup.
                    if (pingReply != null && pingReply.Status != IPStatus.Success)
                        return false;
                    return true;
                }
            }catch(Exception)
            {
                return false;
            }
        }

        public static Dictionary<string, string>[] GetServerList()
        {
            return servers;
        }

        public static async Task<Dictionary<string,string>[]> SortByPingAsync()
        {
            Ping p = new Ping();
            // If no login has filled servers, this throws outside the try; pings run one after
            // another, so the total wait is the sum of each reply or timeout.
            for (int i = 0; i < servers.Length; i++)
            {
                try
                {
                    var ip = servers[i]["IP"];
                    PingReply reply = await Task.Run(() => p.SendPingAsync(ip));
                    // A failed ping writes nothing, so a server keeps any "ping" from an earlier
                    // call, or has none.
                    if (reply.Status == IPStatus.Success)
                        servers[i]["ping"] = reply.RoundtripTime.ToString();
                }
                catch
                {
                }
            }
            p.Dispose();
            // Servers with no "ping" sort last as int.MaxValue, and OrderBy is stable, so pings of
            // 40, none and 25 give the order 25, 40, then the unreachable one.
            servers = servers.OrderBy(dict => { string v; return dict.TryGetValue("ping", out v) ? int.Parse(v) : int.MaxValue; }).ToArray();
            return servers;
        }

    }
}
