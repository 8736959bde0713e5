// Stand-in for the parking-lot display panel's SDK: the panel is reached by TCP at its ip:port and shows each text line it gets.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PanelDeviceConnection
{
    public class PanelConnection
    {
        public delegate void OnConnectDelegate(string ipPanel);
        public delegate void OnDisconnectDelegate(string ipPanel);
        public delegate void OnErrorDelegate(string ipPanel, Exception ex);

        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;

        public string IpPanel;
        private int _port;
        private StreamWriter _writer;

        public PanelConnection(string ip, int port)
        {
            IpPanel = ip;
            _port = port;
        }

        public bool Ping()
        {
            return new Ping().Send(IpPanel, 1000).Status == IPStatus.Success;
        }

        public void ConnectPanel()
        {
            try
            {
                _writer = new StreamWriter(new TcpClient(IpPanel, _port).GetStream()) { AutoFlush = true };
                OnConnect?.Invoke(IpPanel);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(IpPanel, ex);
            }
        }

        public void SendText(string text)
        {
            try
            {
                _writer.WriteLine(text);
            }
            catch (Exception)
            {
                _writer = null;
                OnDisconnect?.Invoke(IpPanel);
            }
        }
    }
}
