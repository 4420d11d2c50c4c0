using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VPN_App
{
    /// <summary>
    /// Client of openvpn's management interface (the "management 127.0.0.1 8888" line of Configs.setFile).
    /// </summary>
    public class Manager : IDisposable
    {
        TcpClient client;
        StreamReader reader;
        StreamWriter writer;
        OVPNConnection conn;

        // openvpn itself is started by OVPNConnection.Connect: the file, user, password and exe path are not used here.
        public Manager(string host, int port, string ovpn, string user, string pass, string exe, OVPNConnection conn)
        {
            this.conn = conn;
            // openvpn has only just been started: wait for it to listen.
            for (int i = 0; client == null; i++)
            {
                try
                {
                    client = new TcpClient(host, port);
                }
                catch (SocketException)
                {
                    if (i == 50)
                        throw;
                    Thread.Sleep(100);
                }
            }
            NetworkStream s = client.GetStream();
            reader = new StreamReader(s);
            writer = new StreamWriter(s) { AutoFlush = true, NewLine = "\r\n" };
            reader.ReadLine(); // >INFO: greeting
        }

        public void GetState()
        {
            writer.WriteLine("state");
            string line, last = null;
            while ((line = reader.ReadLine()) != null && line != "END")
                if (!line.StartsWith(">"))
                    last = line;
            // time,STATE,description,local ip,remote ip,...
            if (last != null)
                conn.setstate(last.Split(',')[1]);
            writer.WriteLine("state on");
        }

        public void ByteCount()
        {
            writer.WriteLine("bytecount 1");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith(">BYTECOUNT:"))
                    conn.setBytes(line.Substring(11));
                else if (line.StartsWith(">STATE:"))
                    conn.setstate(line.Substring(7).Split(',')[1]);
            }
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
