/*
 * Repairs a corrupt user settings file, runs the first-run check once, and hooks assembly loading
 * so that dependencies can come from embedded resources before the WPF app runs. If the app
 * throws, the handler kills openvpn processes and shows the message in a MsgBox. After that the
 * credential file is deleted.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Globalization;
using System.Windows;

namespace VPN_App
{
    class Program
    {
        public static Dictionary<string, string> userinfo;
        public static String CurLoc = "", CurIp = "";

        [STAThread]
        public static void Main()
        {
            // Runs before any Settings read, because those reads load the user config file that
            // CheckSettings deletes when it cannot be parsed.
            CheckSettings();
            if (VPN_App.Properties.Settings.Default.firstrun)
                DriverCheck.search();
            // Cleared and saved right away, so DriverCheck.search runs only on the first start.
            VPN_App.Properties.Settings.Default.firstrun = false;
            VPN_App.Properties.Settings.Default.Save();
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            try
            {
                App.Main();
            }
            catch (Exception e) { OVPNConnection.KillBeforeStarting(); new MsgBox("Error!",e.Message) { WindowStartupLocation=WindowStartupLocation.CenterScreen }.ShowDialog(); }
            // The auth file holds the password: openvpn has read it, so it goes when the app closes.
            if (Configs.authFile != null)
                File.Delete(Configs.authFile);
        }


        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName name = new AssemblyName(args.Name);

            string path = name.Name + ".dll";
            // "Newtonsoft.Json, Culture=neutral" maps to resource "Newtonsoft.Json.dll", while
            // culture "de" gives "de\<Name>.dll"; returning null when no such resource exists lets
            // the load fail in the normal way.
            if (name.CultureInfo.Equals(CultureInfo.InvariantCulture) == false) path = String.Format(@"{0}\{1}", name.CultureInfo, path);

            using (Stream stream = myAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    return null;

                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        public static bool CheckSettings()
        {
            bool retValue = false;

            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

            }
            catch (ConfigurationErrorsException ex)
            {
                string filename = string.Empty;

                if (!string.IsNullOrEmpty(ex.Filename))
                    filename = ex.Filename;
                else if (ex.InnerException is ConfigurationErrorsException inner && !string.IsNullOrEmpty(inner.Filename))
                    filename = inner.Filename;

                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    FileInfo fInfo = new FileInfo(filename);
                    // The watcher exists before the delete, so a deletion that finishes after
                    // File.Delete returns is still seen by WaitForChanged; the method returns true
                    // only when a file was deleted.
                    FileSystemWatcher userFolderWatch = new FileSystemWatcher(fInfo.Directory.FullName, fInfo.Name);

                    File.Delete(filename);
                    retValue = true;

                    if (File.Exists(filename))
                        userFolderWatch.WaitForChanged(WatcherChangeTypes.Deleted);
                }
            }

            return retValue;
        }
    }
}
