/*
 * Checks through WMI whether a system driver named tap0901 is registered and, if not, runs the
 * bundled tapinstall.exe with elevation to install it. search prints every property of each match
 * and calls InstallTAP only when the query returns no rows. InstallTAP picks the INF folder by OS
 * bitness, blocks until the installer exits, and reports a failed exit code only on the console.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace VPN_App {
    class DriverCheck {
        public static void search() {
            Console.WriteLine("Searching for driver...");
            // The WQL condition matches the driver's Name exactly, so at most the drivers
            // registered under tap0901 come back.
            ObjectQuery query = new SelectQuery("Win32_SystemDriver") {
                Condition = "Name = 'tap0901'"
            };
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject m in queryCollection) {
                foreach (PropertyData prop in m.Properties) {
                    Console.WriteLine(prop.Name + "  " + prop.Value + " " +  prop.ToString());
                }
            }
            Console.WriteLine("Driver count: " + queryCollection.Count);
            if (queryCollection.Count > 0) {
                Console.WriteLine("Driver with name tap0901 exists!");
            } else {
                Console.WriteLine("installing tap");
                DriverCheck.InstallTAP();
            }
        }

        public static void InstallTAP() {
            ProcessStartInfo processStartInfo = null;
            Process process = null;
            try {

                string command = "\"" + Environment.CurrentDirectory + "/Resources/";
                if (Environment.Is64BitOperatingSystem) {
                    command = command + "driver/win64";
                } else {
                    command = command + "driver/win32";
                }
                command = command + "/OemWin2k.inf\" tap0901";
                string tapInstallPath = Environment.CurrentDirectory + "/Resources/tapinstall.exe";
                string arguments = "install " + command;
                // This joined string is only logged; the process receives the path and arguments
                // separately.
                command = "\"" + tapInstallPath + "\" " + arguments;
                Console.WriteLine(command);
                processStartInfo = new ProcessStartInfo(tapInstallPath, arguments);
                // Verb is only used through the shell, which can't redirect the output.
                processStartInfo.UseShellExecute = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // The runas verb asks for UAC elevation; if the user declines, Start throws and
                // the exception is rethrown from the catch.
                processStartInfo.Verb = "runas";

                // Start the process
                process = new Process();
                process.StartInfo = processStartInfo;
                process.Start();

                // Wait for the process to exit
                process.WaitForExit();
                int exitCode = process.ExitCode;

                // tapinstall's exit code: 0 installed, 1 installed but a reboot is needed
                if (exitCode == 0 || exitCode == 1) {
                    // Success!!!!!

                } else {
                    // Error :(
                    Console.WriteLine("Error installing driver.");
                }
            } catch (Exception e) {
                throw e;
            } finally {
                // Cleanup
                processStartInfo = null;
                // process is still null if an exception occurs before it is created.
                if (process != null) {
                    process.Close();
                }
            }
        }
    }
}
