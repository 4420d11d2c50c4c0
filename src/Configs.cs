using System;
using System.IO;

namespace VPN_App
{
    public static class Configs
    {
        public static string tempPath, authFile;

        public static void setFile(string config)
        {
            // The config path is chosen once, so each later call overwrites the same file.
            if (tempPath == null)
                tempPath = Path.GetTempFileName().Replace(".tmp", ".ovpn");
            config = "management 127.0.0.1 8888 \r\n" + config;
            File.WriteAllText(tempPath, config);
        }

        public static void setAuth(string u, string p)
        {
            authFile = Path.GetTempFileName().Replace(".tmp", ".txt");
            StreamWriter sw = new StreamWriter(authFile);
            sw.WriteLine(u);
            sw.WriteLine(p);
            sw.Close();
            VPN_App.Properties.Settings.Default.Save();
        }
    }
}
