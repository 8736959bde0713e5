// Stand-in for the ZK ADMS push server: one a port, listening there for the devices' connections.
// A device sends lines "<idDevices> <card>"; commands to that device go back on its connection.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PushServer
{
    public delegate void PushEventHandler(string idDevice, string card);

    public class PushServer
    {
        // port - PushServer
        private static Hashtable _servers = new Hashtable();
        // idDevices - writer of its connection
        private Hashtable _devices = Hashtable.Synchronized(new Hashtable());
        private TcpListener _listener;

        public event PushEventHandler OnPushEvent;

        public static PushServer GetServer(int port)
        {
            lock (_servers)
            {
                if (!_servers.ContainsKey(port))
                    _servers[port] = new PushServer(port);
                return (PushServer)_servers[port];
            }
        }

        private PushServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Read(client)) { IsBackground = true }.Start();
            }
        }

        private void Read(TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream());
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ');
                _devices[words[0]] = writer;
                try
                {
                    OnPushEvent?.Invoke(words[0], words[words.Length - 1]);
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error on push event : " + line, ex);
                }
            }
        }

        public void Send(string idDevice, string line)
        {
            StreamWriter writer = (StreamWriter)_devices[idDevice];
            if (writer == null)
            {
                AccessUtils.AccessUtils.Log.Warn("ADMS device " + idDevice + " not connected, not sent : " + line);
                return;
            }
            lock (writer)
                writer.WriteLine(line);
        }
    }
}
