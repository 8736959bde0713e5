// Stand-in for the vendor SDKs of the devices (Kimaldi, ZK, Inbio, Suprema, Virdi, Anviz, Dahua cameras and counters, UHF readers,
// LED panels, PCBox). No vendor protocol: a device is reached by TCP at its ip:port and speaks text lines.
// A line received is "<event name> <args>" and raises that event; commands go out as "OpenRelay n", "CloseRelay n", "SendMessage text".
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DeviceConnections
{
    public delegate void ConnectDevice(object sender, DeviceEventReceived e);
    public delegate void DisconnectDevice(object sender, DeviceEventReceived e);
    public delegate void ConnectDeviceEventHandler(object sender, DeviceEventReceived e);
    public delegate void CardVerifyKimaldiEventHandler(object sender, DeviceEventReceived e);
    public delegate void CardVerifyKimaldiButtonClickEventHandler(object sender, DeviceEventReceived e);
    public delegate void KimaldiOnDigitalInputEventHandler(object sender, DeviceEventReceived e);
    public delegate void KimaldiOnKeyEventHandler(object sender, DeviceEventReceived e);
    public delegate void DoorStatusHandler(object sender, DeviceEventReceived e);
    public delegate void UserVerifyEventHandler(object sender, DeviceEventReceived e);
    public delegate void UserVerifyAnvizEventHandler(object sender, DeviceEventReceived e);
    public delegate void InbioEventTriggerHandler(object sender, DeviceEventReceived e);
    public delegate void TagUHFReceivedHandler(object sender, DeviceEventReceived e);
    public delegate void UHFReaderScheduleHandler(object sender, DeviceEventReceived e);
    public delegate void LprPlateReceivedHandler(object sender, LprPlateReceived e);
    public delegate void CountPeopleReceivedHandler(object sender, CountPeopleReceived e);

    /// <summary>
    /// An event of a device: Number is the text after the event name, Input and State its first two numbers, the lists its words
    /// </summary>
    public class DeviceEventReceived : EventArgs
    {
        public string IdDevice;
        public string Number;
        public int Input;
        public int State;
        public Hashtable CumulativeList = new Hashtable();
        public Hashtable UpdateMemberscumulativeList;
    }

    public class LprPlateReceived : EventArgs
    {
        public string IdDevice;
        public string Ip;
        public string DeviceName;
        public string Plate;
        public string FileName;
    }

    public class CountPeopleReceived : EventArgs
    {
        public string IdDevice;
        public string Ip;
        public string DeviceName;
        public int NumberEntries;
        public int NumberExits;
        public int Type;
        public string Str;
    }

    public class VirdiServer
    {
        public delegate void LogEventHandler(string idDevice, string card);
        public LogEventHandler OnLogEvent;
    }

    public class DeviceConnection
    {
        // the Suprema kinds are the last ones
        public enum DevicesType
        {
            Generic, ControlCardKimaldi, ControlCardKimaldiKeyb, Rodonite, DirisA30, DirisA30Plus, DirisA40, SupremaFace, IdFaceBox,
            GuardianSmile, SupremaWeb, SupremaBioStation, SupremaXStation, SupremaBioEntry
        }

        public string IdDevice;
        public string Name;
        public string Ip;
        public int Port;
        public bool Enable;
        public bool IsAdms;
        public bool Connected;
        public string LastErrorString = "";
        public string DeviceTimeZone;
        public DevicesType DeviceType;
        public SupremaServer.SupremaServer _supremaServer;
        public VirdiServer _virdiServer;
        public PushServer.PushServer _pushServer;

        public event ConnectDevice OnConnect;
        public event DisconnectDevice OnDisconnect;
        public event ConnectDeviceEventHandler OnErrorConnectingDevice;
        public event CardVerifyKimaldiEventHandler OnVerifyCardKimaldi;
        public event CardVerifyKimaldiButtonClickEventHandler OnKimaldiButtonClick;
        public event KimaldiOnDigitalInputEventHandler OnKimaldiDigitalInput;
        public event KimaldiOnKeyEventHandler OnKimaldiKey;
        public event DoorStatusHandler OnDoorStatusChanged;
        public event UserVerifyEventHandler OnVerifyUser;
        public event UserVerifyAnvizEventHandler OnVerifyUserAnviz;
        public event InbioEventTriggerHandler OnInbioEventTrigger;
        public event TagUHFReceivedHandler OnTagUHFReceived;
        public event UHFReaderScheduleHandler OnUHFReaderSchedule;
        public event LprPlateReceivedHandler OnLprPlateReceived;
        public event CountPeopleReceivedHandler OnCountPeopleReceived;
        public event EventHandler<DeviceEventReceived> onReceiveNewActiveTag;
        public event EventHandler<DeviceEventReceived> onReceiveNewCumulativeListActiveTag;
        public event EventHandler<DeviceEventReceived> onReceiveUpdatesMembersCumulativeListActiveTag;

        private TcpClient _client;
        private StreamWriter _writer;

        public DeviceConnection(DataRow row)
        {
            IdDevice = row["idDevices"].ToString();
            Name = row["name"].ToString();
            Ip = row["ip"].ToString();
            Port = Convert.ToInt32(row["port"]);
            Enable = Convert.ToBoolean(row["enable"]);
            IsAdms = Convert.ToBoolean(row["isAdms"]);
            DeviceTimeZone = row["timeZone"].ToString();
            Enum.TryParse(row["connectionType"].ToString(), out DeviceType);

            if (DeviceType >= DevicesType.DirisA30)
                _supremaServer = SupremaServer.SupremaServer.Server;
            if (row["deviceType"].ToString() == "VirdiExpc")
                _virdiServer = new VirdiServer();
            if (IsAdms)
                _pushServer = PushServer.PushServer.GetServer(Port);
        }

        public void InitSDK()
        {
            // nothing to initialise: the devices speak plain lines
        }

        public void StartRealTimeReads()
        {
            // events are read as soon as the device is connected
        }

        public void ConnectCOM()
        {
            ConnectEthernet();
        }

        public void ConnectEthernet()
        {
            try
            {
                _client = new TcpClient(Ip, Port);
                _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
                Connected = true;
                new Thread(ReadLines) { IsBackground = true }.Start();
                OnConnect?.Invoke(this, NewEvent(""));
            }
            catch (Exception ex)
            {
                LastErrorString = ex.GetBaseException().Message;
                OnErrorConnectingDevice?.Invoke(this, NewEvent(""));
            }
        }

        public void SetDeviceTime(string timeZone)
        {
            DateTime now = string.IsNullOrEmpty(timeZone) ? DateTime.Now : TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, timeZone);
            Send("SetDeviceTime " + now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public void OpenRelay(int relay)
        {
            Send("OpenRelay " + relay);
        }

        public void CloseRelay(int relay)
        {
            Send("CloseRelay " + relay);
        }

        public void SendMessage(string message)
        {
            Send("SendMessage " + message);
        }

        private void Send(string line)
        {
            if (IsAdms)
            {
                _pushServer.Send(IdDevice, line);
            }
            else if (!Connected || _writer == null)
            {
                AccessUtils.AccessUtils.Log.Warn("Device " + Name + " not connected, not sent : " + line);
            }
            else
            {
                lock (_writer)
                    _writer.WriteLine(line);
            }
        }

        private DeviceEventReceived NewEvent(string args)
        {
            string[] words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            DeviceEventReceived e = new DeviceEventReceived();
            e.IdDevice = IdDevice;
            e.Number = args;
            int.TryParse(words.Length > 0 ? words[0] : "", out e.Input);
            int.TryParse(words.Length > 1 ? words[1] : "", out e.State);
            foreach (string word in words)
                e.CumulativeList[word] = true;
            e.UpdateMemberscumulativeList = e.CumulativeList;
            return e;
        }

        private void ReadLines()
        {
            try
            {
                StreamReader reader = new StreamReader(_client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        Receive(line.Trim());
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.Log.Error("Error on event of device " + Name + " : " + line, ex);
                    }
                }
            }
            catch (IOException ex)
            {
                LastErrorString = ex.Message;
            }
            Connected = false;
            OnDisconnect?.Invoke(this, NewEvent(""));
        }

        private void Receive(string line)
        {
            string name = line.Split(' ')[0];
            string args = line.Substring(name.Length).Trim();
            DeviceEventReceived e = NewEvent(args);
            string[] words = args.Split(' ');

            switch (name)
            {
                case "OnVerifyUser": OnVerifyUser?.Invoke(this, e); break;
                case "OnVerifyCardKimaldi": OnVerifyCardKimaldi?.Invoke(this, e); break;
                case "OnKimaldiButtonClick": OnKimaldiButtonClick?.Invoke(this, e); break;
                case "OnKimaldiDigitalInput": OnKimaldiDigitalInput?.Invoke(this, e); break;
                case "OnKimaldiKey": OnKimaldiKey?.Invoke(this, e); break;
                case "OnDoorStatusChanged": OnDoorStatusChanged?.Invoke(this, e); break;
                case "OnVerifyUserAnviz": OnVerifyUserAnviz?.Invoke(this, e); break;
                case "OnInbioEventTrigger": OnInbioEventTrigger?.Invoke(this, e); break;
                case "OnTagUHFReceived": OnTagUHFReceived?.Invoke(this, e); break;
                case "OnUHFReaderSchedule": OnUHFReaderSchedule?.Invoke(this, e); break;
                case "onReceiveNewActiveTag": onReceiveNewActiveTag?.Invoke(this, e); break;
                case "onReceiveNewCumulativeListActiveTag": onReceiveNewCumulativeListActiveTag?.Invoke(this, e); break;
                case "onReceiveUpdatesMembersCumulativeListActiveTag": onReceiveUpdatesMembersCumulativeListActiveTag?.Invoke(this, e); break;
                case "OnLogEvent":
                    // a terminal's log goes to its Suprema or Virdi server
                    if (_supremaServer != null)
                        _supremaServer.OnLogEvent?.Invoke(IdDevice, args);
                    else
                        _virdiServer?.OnLogEvent?.Invoke(IdDevice, args);
                    break;
                case "OnLprPlateReceived":
                    // the last word is the image file, the words before it the plate
                    LprPlateReceived plate = new LprPlateReceived { IdDevice = IdDevice, Ip = Ip, DeviceName = Name, FileName = words[words.Length - 1] };
                    plate.Plate = string.Join(" ", words, 0, words.Length - 1);
                    OnLprPlateReceived?.Invoke(this, plate);
                    break;
                case "OnCountPeopleReceived":
                    CountPeopleReceived count = new CountPeopleReceived { IdDevice = IdDevice, Ip = Ip, DeviceName = Name, Str = line };
                    count.NumberEntries = e.Input;
                    count.NumberExits = e.State;
                    OnCountPeopleReceived?.Invoke(this, count);
                    break;
                default:
                    AccessUtils.AccessUtils.Log.Warn("Unknown event of device " + Name + " : " + line);
                    break;
            }
        }
    }
}
