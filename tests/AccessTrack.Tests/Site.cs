using AccessLogic;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AccessTrackControlManager.Tests
{
    // A site in a temporary database, with the time zones 'all' (every day) and 'never' (every day but today)
    public class Site
    {
        public string File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        public DataLayer Db;

        public Site()
        {
            Db = new DataLayer(File);
            for (int day = 0; day < 7; day++)
            {
                Db.Execute("INSERT INTO timeZones VALUES ('all', @0, '00:00:00', '23:59:59')", day);
                if (day != (int)DateTime.Now.DayOfWeek)
                    Db.Execute("INSERT INTO timeZones VALUES ('never', @0, '00:00:00', '23:59:59')", day);
            }
        }

        public PlayedDevice Add(string id, string ip, string deviceType, string connectionType = null, string type = "")
        {
            PlayedDevice device = new PlayedDevice(ip);
            Db.Execute("INSERT INTO devices (idDevices, name, ip, port, deviceType, connectionType, type) VALUES (@0, @0, @1, @2, @3, @4, @5)",
                id, ip, device.Port, deviceType, connectionType, type);
            return device;
        }

        public DeviceManager Start()
        {
            return new DeviceManager(new AccessTrack(File));
        }

        public bool WaitFor(string sql)
        {
            return SpinWait.SpinUntil(() => Db.Query(sql).Rows.Count > 0, 5000);
        }
    }

    // A device played on a loopback listener: it writes event lines and reads the command lines
    public class PlayedDevice
    {
        public int Port;
        public string Clock;
        private BlockingCollection<string> _lines = new BlockingCollection<string>();
        private StreamWriter _writer;

        public PlayedDevice(string ip, int pushPort = 0)
        {
            if (pushPort > 0)
            {
                TcpClient client = new TcpClient(ip, pushPort);
                new Thread(() => Read(client)) { IsBackground = true }.Start();
                return;
            }
            TcpListener listener = new TcpListener(IPAddress.Parse(ip), 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() => Read(listener.AcceptTcpClient())) { IsBackground = true }.Start();
        }

        private void Read(TcpClient client)
        {
            _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            StreamReader reader = new StreamReader(client.GetStream());
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("SetDeviceTime"))
                    Clock = line;
                else
                    _lines.Add(line);
            }
        }

        public void Send(string line)
        {
            SpinWait.SpinUntil(() => _writer != null, 5000);
            _writer.WriteLine(line);
        }

        public string Next(int milliseconds = 5000)
        {
            string line;
            _lines.TryTake(out line, milliseconds);
            return line;
        }
    }
}
