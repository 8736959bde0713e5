/*
 * Connects and wires up every enabled access device and parking-lot display panel known to the
 * AccessTrack reference. It also turns people-count reports into stored counts, zone occupancy and
 * relay or LED-panel updates. The constructor fills the shared tables, then runs BuildDeviceList,
 * which chooses a connection path for each device type and calls RegisterEvents to attach
 * handlers, and then BuildPanelsList. Count reports pass from _device_OnCountPeopleReceived to
 * ProccessCountPeople, which saves them, may call UpdateDahuaDeviceCounts, and hands the device's
 * first access zone to ProcessAccessZones. ProcessDeviceCapacity then totals the latest counts of
 * every device in that zone through GetNumberRegister and compares the total with the zone's
 * maximum capacity. Plate reads go through Shared.ProccessPlate and may grant access through a
 * connection held in _deviceList.
 */
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using KimaldiKeyboardManager;
using Newtonsoft.Json;
using PanelDeviceConnection;
using PushServer;
using SupremaServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {

        /// <summary>
        /// Single timer shared by all devices. RegisterEvents creates it for the first Inbio
        /// event-trigger, Inbio plate, Dahua or ZK3960 device that has gates, and later devices
        /// reuse it, so only one callback schedule runs.
        /// </summary>
        Timer timerTagInbioSchedule;
        /// <summary>
        /// One timer per PCBox device, keyed by device id; each timer receives that id as its
        /// callback state.
        /// </summary>
        Dictionary<string, Timer> timerPCBoxTV;
        Dictionary<string, int> dicLastIndex;
        /// <summary>
        /// List with all threads Connection
        /// </summary>
        private Hashtable _deviceList;
        /// <summary>
        /// List with all threads Connection
        /// </summary>
        public Hashtable DeviceList { get { return _deviceList; } }

        /// <summary>
        /// List with all Devices of device
        /// </summary>
        private Hashtable _deviceDoors;
        /// <summary>
        /// list with all Key Managers
        /// </summary>
        private Hashtable _devicesKeyManagers;
        // List with all tag readed logs
        private Hashtable _deviceReadedTagManag;

        /// <summary>
        /// Supplies the devices, doors, gates, zones, parameters and data layer read throughout
        /// this class; it is set once in the constructor.
        /// </summary>
        private AccessTrack _acTrack;

        /// <summary>
        /// Set when the first device with a non-null Suprema server subscribes to that server's log
        /// event. The shared server's OnLogEvent then gets one handler rather than one per device.
        /// </summary>
        bool supremaEvent = false;

        public static string readedCard;
        /// <summary>
        /// Starts as "0" in the constructor.
        /// </summary>
        private string _readedCardNumber;

        /// <summary>
        /// Built last in the constructor, after devices and panels, with movement direction BOTH.
        /// </summary>
        private IN_OUT_SensorsSequence _in_Out_Sequence;

        /// <summary>
        /// Panel connections keyed by panel id; BuildPanelsList replaces the whole dictionary each
        /// time it runs.
        /// </summary>
        private Dictionary<string, PanelConnection> _panelsList;
        /// <summary>
        /// Current movement per enabled device id; BuildDeviceList adds each device as STOPED.
        /// </summary>
        Dictionary<string, AccessLogic.AccessDevices.Doors.DoorMovType> _currentMovimentDevice;

        /// <summary>
        /// dictionary for input state,
        /// key: idDevices + Input number
        /// value: true - On false - OFF
        /// </summary>
        Dictionary<string, Hashtable> _deviceDigitalInputs;

        /// <summary>
        /// Ports whose push server already has the push-event handler. It is keyed by port because
        /// several ADMS devices can report through one push server.
        /// </summary>
        Dictionary<int, bool> admsEvent;

        private DateTime _lastBioMaxLastVisitorProcess;

        /// <summary>
        /// Constructs a DeviceManager
        /// </summary>
        /// <param name="acTrackRef">Reference to AccessTrack class</param>
        public DeviceManager(AccessTrack acTrackRef)
        {
            // Stored first, because BuildDeviceList and BuildPanelsList read devices and panels
            // through it.
            _acTrack = acTrackRef;

            _deviceDigitalInputs = new Dictionary<string, Hashtable>();

            // These tables must exist before BuildDeviceList runs. It adds to _deviceList,
            // _devicesKeyManagers and _currentMovimentDevice, and RegisterEvents adds to
            // timerPCBoxTV and admsEvent.
            _deviceList = new Hashtable();
            _deviceDoors = new Hashtable();
            _devicesKeyManagers = new Hashtable();
            _deviceReadedTagManag = new Hashtable();
            timerPCBoxTV = new Dictionary<string, Timer>();
            dicLastIndex = new Dictionary<string, int>();
            admsEvent = new Dictionary<int, bool>();
            _currentMovimentDevice = new Dictionary<string, AccessLogic.AccessDevices.Doors.DoorMovType>();

            _readedCardNumber = "0";

            // Devices are connected before panels. Both calls run synchronously inside the
            // constructor, so construction waits on every connection attempt and ping.
            BuildDeviceList();

            BuildPanelsList();


            _in_Out_Sequence = new IN_OUT_SensorsSequence(_acTrack.DataLayer, AccessLogic.AccessEntities.Moviments.MovDirectionType.BOTH,
                new ParkingLotSensors(_acTrack.DataLayer));
        }


        /// <summary>
        /// Creates one PanelConnection per distinct panel id from the parking-lot panel records,
        /// hooks its events and connects only the panels that answer a ping.
        /// </summary>
        private void BuildPanelsList()
        {
            ParkingLotsPanelsCollection panels = _acTrack.ParkingLotsPanels.GetAllParkingLotsPanelsColl();

            _panelsList = new Dictionary<string, PanelConnection>();

            try
            {
                for (int i = 0; i < panels.Count; i++)
                {
                    // Several parking-lot records can point to the same display panel; the first
                    // record's IP and port are kept and later duplicates are skipped.
                    if (!_panelsList.ContainsKey(panels[i].DisplayPanel.IdPanels))
                    {
                        _panelsList.Add(panels[i].DisplayPanel.IdPanels, new PanelConnection(panels[i].DisplayPanel.IpAdress, panels[i].DisplayPanel.Port));
                    }
                }

                foreach(var panel in _panelsList.Values)
                {
                    // Handlers are attached before ConnectPanel so that connect, disconnect and
                    // error events raised while connecting reach this class.
                    panel.OnConnect += new PanelConnection.OnConnectDelegate(panel_OnConnect);
                    panel.OnDisconnect += new PanelConnection.OnDisconnectDelegate(panel_OnDisconnect);
                    panel.OnError += new PanelConnection.OnErrorDelegate(panel_OnError);


                    // A panel that fails the ping stays in _panelsList but is not connected, and
                    // nothing here retries it.
                    if (!panel.Ping())
                    {
                        AccessUtils.AccessUtils.Log.Warn("Cant pinging panel ip : " + panel.IpPanel + "!!");
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Info("Ping for panel ip : " + panel.IpPanel + " success!!");
                        panel.ConnectPanel();
                    }

                }


            }

            catch (Exception ex)
            {
                // Any exception ends the loop. Panels already added stay in the list, and any not
                // yet reached are left unhooked and unconnected.
                AccessUtils.AccessUtils.Log.Error("Error building panels List!!!", ex);
            }

        }

        /// <summary>
        /// Builds List with all Threads to Control devices
        /// </summary>
        /// <remarks>
        /// Verify DeviceType to Choose Thread, initializes Events if exists and add Device to a list.
        /// </remarks>
        public void BuildDeviceList()
        {
            AccessUtils.AccessUtils.Log.Debug("BuildDeviceList 1");
            bool isFirstKimaldiECCU = false;
            bool isInitSdk = false;

            // Each device in AllDevices is handled once per call. Disabled devices are skipped
            // before any table entry or handler is created for them.
            foreach (string idx in _acTrack.Devs.AllDevices.Keys)
            {
                DeviceConnection objDevice = (DeviceConnection)(_acTrack.Devs.AllDevices[idx]);

                if (!objDevice.Enable)
                {
                    AccessUtils.AccessUtils.Log.Info("Device is disabled, ignored connection. id dev : " + idx);
                    continue;
                }

                // devType comes from the devices table and chooses handlers in RegisterEvents.
                // objDevice.DeviceType chooses the connection branches below; the two enums are
                // checked separately.
                Devices.DeviceType devType = Devices.GetDeviceType(_acTrack.Devs.DtDevices, objDevice.IdDevice);

                //Add current moviment
                try
                {
                    // The ContainsKey guard stops a repeated call from throwing on an id already
                    // present. A failure here is only logged, and the device is still processed.
                    if (!_currentMovimentDevice.ContainsKey(idx))
                    {
                        AccessUtils.AccessUtils.Log.Info("Adding mov device item for id dev : " + idx);
                        _currentMovimentDevice.Add(idx, AccessLogic.AccessDevices.Doors.DoorMovType.STOPED);
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error adding current mov device!", ex);
                }


                if (objDevice.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldi)
                {
                    if (!objDevice.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Info("DeviceConnection.DevicesType.ControlCardKimaldi disabled  id dev : " + idx);
                        continue;
                    }

                    // In UDP mode one Kimaldi connection stands for every Kimaldi card device.
                    // Only the first one gets handlers, a _deviceList entry and ConnectEthernet;
                    // the rest are only marked Connected, without a connection of their own.
                    if (_acTrack.DataLayer.KimaldiUdpCommunication)
                    {
                        if (!isFirstKimaldiECCU)
                        {
                            RegisterEvents(objDevice, devType);

                            isFirstKimaldiECCU = true;

                            _deviceList.Add(objDevice.IdDevice, objDevice);

                            objDevice.ConnectEthernet();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Info("Set device connected : " + objDevice.IdDevice);
                            objDevice.Connected = true;
                        }
                        //temporary using first device connect like reference for all UDP Kimaldi Devices
                    }
                    else
                    {
                        RegisterEvents(objDevice, devType);

                        _deviceList.Add(objDevice.IdDevice, objDevice);//Dispositivo conectado

                        objDevice.ConnectEthernet();
                    }

                    //------------ getting kimaldi doors

                    //Kimaldi // pegando os dados das portas.
                    AccessUtils.AccessUtils.Log.Debug("Getting device id " + idx + " doors!");

                    // GetDeviceDoors receives the current table and its result replaces it. The
                    // table is read below as device id mapped to a Hashtable of door number to
                    // Doors.
                    _deviceDoors = _acTrack.Doors.GetDeviceDoors(_deviceDoors, idx);

                    // Logs the doors of every device in the table, not only the current one.
                    foreach (string idDevice in _deviceDoors.Keys)
                    {
                        Hashtable ht = (Hashtable)_deviceDoors[idDevice];

                        foreach (int doorKey in ht.Keys)
                        {
                            AccessLogic.AccessDevices.Doors door = (AccessLogic.AccessDevices.Doors)ht[doorKey];
                            AccessUtils.AccessUtils.Log.Debug("door for id Device : " + idDevice + " doorType : " + door.DoorTypeName + " idDoorType : " + door.IdDoor);
                        }
                    }
                }
                else if (objDevice.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldiKeyb)
                {
                    // Keyboard devices get doors and a KeyboardManager but are not added to
                    // _deviceList, so a lookup there by their id returns null.
                    _deviceDoors = _acTrack.Doors.GetDeviceDoors(_deviceDoors, objDevice.IdDevice);

                    if (_devicesKeyManagers == null)
                        _devicesKeyManagers = new Hashtable();

                    // Only one manager is kept per device id. A second pass for the same id keeps
                    // the first manager and only registers events again.
                    if (!_devicesKeyManagers.ContainsKey(objDevice.IdDevice))
                    {
                        KeyboardManager keyManag = new KeyboardManager(objDevice, _acTrack.Devs.GetAutenticationType(objDevice.IdDevice));
                        keyManag.OnResultKeyboard += new OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);

                        // With UserPhotoCard authentication the manager is created and subscribed,
                        // but key listening is not started here.
                        if (_acTrack.Devs.GetAutenticationType(objDevice.IdDevice) != KeyboardManager.AutenticationType.UserPhotoCard)
                        {
                            keyManag.StartKeysListen();
                        }

                        _devicesKeyManagers.Add(objDevice.IdDevice, keyManag);
                    }

                    RegisterEvents(objDevice, devType);
                }
                else
                {
                    // All remaining types go into _deviceList. An id already in the table makes
                    // Hashtable.Add throw ArgumentException, which ends this loop.
                    _deviceList.Add(objDevice.IdDevice, objDevice);//Dispositivo conectado
                    RegisterEvents(objDevice, devType);
                }

                // ADMS devices are skipped here; they only get the push-server subscription made
                // in RegisterEvents. Every other enabled device is connected and checked below.
                if (objDevice.Enable && !objDevice.IsAdms)
                {
                    // CR-2794
                    if (!(objDevice.DeviceType != DeviceConnection.DevicesType.DirisA30 &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.DirisA30Plus &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.DirisA40 &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.SupremaFace &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.IdFaceBox &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.GuardianSmile &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.SupremaWeb &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.SupremaBioStation &&
                        objDevice.DeviceType != DeviceConnection.DevicesType.SupremaXStation) ||
                        objDevice.DeviceType == DeviceConnection.DevicesType.SupremaBioEntry)
                    {
                        // The condition above holds for the listed Diris, Suprema, IdFaceBox and
                        // GuardianSmile types plus SupremaBioEntry. InitSDK runs only for the
                        // first such device in this call, and isInitSdk stops later ones from
                        // calling it again.
                        if (!isInitSdk)
                        {
                            objDevice.InitSDK();
                            isInitSdk = true;
                        }
                    }

                    // ECCU controllers connect over COM and start real-time reads at once; all
                    // other types connect over Ethernet.
                    if (devType == Devices.DeviceType.ControladoraECCU)
                    {
                        objDevice.ConnectCOM();
                        objDevice.StartRealTimeReads();
                    }
                    else
                    {
                        // ControlCardKimaldi devices were already connected, or only marked
                        // Connected, in the branch above. They are neither reconnected nor given a
                        // clock setting here.
                        if (objDevice.DeviceType != DeviceConnection.DevicesType.ControlCardKimaldi) // CR-2128
                        {
                            objDevice.ConnectEthernet();

                            // The clock is set right after connecting, using the device's own time
                            // zone.
                            objDevice.SetDeviceTime(objDevice.DeviceTimeZone);

                            if (objDevice.DeviceType == DeviceConnection.DevicesType.Rodonite)
                            {
                                objDevice.StartRealTimeReads();
                            }
                        }
                    }

                    // Connected is read right after the connect call. Success stamps the
                    // last-communication time, and failure logs the device's last error text.
                    if (!objDevice.Connected)
                    {
                        AccessUtils.AccessUtils.Log.Error("Cannot connect to device : " + objDevice.Name + "!" + objDevice.LastErrorString);
                    }
                    else
                    {
                        UpdateDeviceLastCommunication(objDevice.IdDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Adds Event Handles
        /// </summary>
        /// <param name="_device">Connection Device</param>
        /// <param name="devType">Device Type Return</param>
        private void RegisterEvents(DeviceConnection _device, Devices.DeviceType devType)
        {
            AccessUtils.AccessUtils.Log.Debug("Going to register events for device : " + _device.Name + " devtype : " + _device.DeviceType);

            // ADMS devices get only the push-server subscription and none of the per-device
            // handlers below.
            if (_device.IsAdms)
            {
                // admsEvent limits the subscription to one per port. A device whose push server is
                // null gets nothing.
                if (_device._pushServer != null && !admsEvent.ContainsKey(_device.Port))
                {
                    admsEvent.Add(_device.Port, true);
                    _device._pushServer.OnPushEvent += new PushServer.PushEventHandler(_device_OnPushEvent);
                }
            }
            else
            {
                DataTable gatesInbio;
                switch (devType)
                {
                    case Devices.DeviceType.ControladoraECCU:
                    case Devices.DeviceType.Rodonite:
                        {
                            //Setting Device events
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                            if (_deviceReadedTagManag == null)
                                _deviceReadedTagManag = new Hashtable();

                            // The active-tag handlers only log. The two cumulative-list handlers
                            // also refresh the reporting device's last-communication time.
                            _device.onReceiveNewActiveTag += (o, e) =>
                            {
                                AccessUtils.AccessUtils.Log.Debug($"-- Test onReceiveNewActiveTag -- Tag: {e.Number}");
                            };

                            _device.onReceiveNewCumulativeListActiveTag += (o, e) =>
                            {
                                UpdateDeviceLastCommunication(e.IdDevice);
                                foreach (DictionaryEntry d in e.CumulativeList)
                                {
                                    AccessUtils.AccessUtils.Log.Debug($"-- Test onReceiveNewCumulativeListActiveTag -- Tag: {d.Key}");
                                }
                            };

                            _device.onReceiveUpdatesMembersCumulativeListActiveTag += (o, e) =>
                            {
                                UpdateDeviceLastCommunication(e.IdDevice);
                                foreach (DictionaryEntry d in e.UpdateMemberscumulativeList)
                                {
                                    AccessUtils.AccessUtils.Log.Debug($"-- Test onReceiveUpdatesMembersCumulativeListActiveTag -- Tag: {d.Key}");
                                }
                            };

                            break;
                        }
                    case Devices.DeviceType.ControlCardKimaldi:
                        {
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnVerifyCardKimaldi += new CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                            _device.OnKimaldiButtonClick += new CardVerifyKimaldiButtonClickEventHandler(_device_OnKimaldiButtonClick);

                            // The digital-input handler is attached only to devices that the
                            // devices table marks as parking-lot controllers.
                            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, _device.IdDevice))
                            {
                                _device.OnKimaldiDigitalInput += new KimaldiOnDigitalInputEventHandler(_device_OnKimaldiDigitalInput);
                            }

                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                            break;
                        }
                    case Devices.DeviceType.ControlKimaldiKeyb:
                        {
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnVerifyCardKimaldi += new CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                            _device.OnKimaldiKey += new KimaldiOnKeyEventHandler(_device_OnKimaldiKey);

                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                            break;
                        }
                    case Devices.DeviceType.IM01A:
                    case Devices.DeviceType.HPX281:
                    case Devices.DeviceType.HHTerminal:
                    case Devices.DeviceType.SF600:
                    case Devices.DeviceType.InbioPro:
                    case Devices.DeviceType.InbioBio:
                        {
                            // Of all the cases, only these reader types also report door status
                            // changes.
                            _device.OnDoorStatusChanged += new DoorStatusHandler(_device_DoorStatusHandler);

                            _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                            break;
                        }
                    case Devices.DeviceType.InbioEventTrigger:
                    case Devices.DeviceType.InbioPlate:
                        {
                            _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                            _device.OnInbioEventTrigger += new InbioEventTriggerHandler(_device_OnInbioEventTrigger);

                            // The timer is created only when this device has gates. Its first tick
                            // comes after 5 s and then every 30 s, whichever device created it.
                            if (timerTagInbioSchedule == null)
                            {
                                gatesInbio = _acTrack.Gates.GetGatesDetailsByDevice(_device.IdDevice);
                                if (gatesInbio != null && gatesInbio.Rows.Count > 0)
                                {
                                    TimerCallback timerCallback = new TimerCallback(_device_OnInbioReaderSchedule);
                                    timerTagInbioSchedule = new Timer(timerCallback, null, 5000, 30000);
                                }
                            }
                            break;
                        }
                    // UHFWG26 devices get no connect, disconnect or error handlers, only tag and
                    // schedule events.
                    case Devices.DeviceType.UHFWG26:
                        {
                            _device.OnTagUHFReceived += new TagUHFReceivedHandler(_device_OnTagUHFReceived);
                            _device.OnUHFReaderSchedule += new UHFReaderScheduleHandler(_device_OnUHFReaderSchedule);

                            break;
                        }
                    case Devices.DeviceType.DirisA30:
                    case Devices.DeviceType.DirisA30Plus:
                    case Devices.DeviceType.DirisA40:
                    case Devices.DeviceType.SupremaFace:
                    case Devices.DeviceType.SupremaBioEntry:
                    case Devices.DeviceType.IdFaceBox:
                    case Devices.DeviceType.GuardianSmile:
                    case Devices.DeviceType.SupremaWeb:
                    case Devices.DeviceType.SupremaBioStation:
                    case Devices.DeviceType.SupremaXStation:
                        {
                            // The flag is set only when a server is present. If an earlier device
                            // of these types had a null Suprema server, a later one with a server
                            // can still subscribe.
                            if (!supremaEvent)
                            {
                                if (_device._supremaServer != null)
                                {
                                    _device._supremaServer.OnLogEvent += new LogEventHandler(_device_OnLogEvent);
                                    supremaEvent = true;
                                }
                            }
                            _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);

                            break;
                        }
                    case Devices.DeviceType.AccessLpr:
                        {
                            _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                            break;
                        }
                    case Devices.DeviceType.YK241AH:
                        {
                            _device.OnVerifyUserAnviz += new UserVerifyAnvizEventHandler(_device_OnVerifyUserAnviz);
                            break;
                        }
                    // VirdiExpc devices get only the Virdi server's log event, subscribed each
                    // time such a device is registered.
                    case Devices.DeviceType.VirdiExpc:
                        {
                            _device._virdiServer.OnLogEvent += new VirdiServer.LogEventHandler(_device_OnLogEventVirdi);
                            break;
                        }
                    case Devices.DeviceType.Dahua:
                    case Devices.DeviceType.ZK3960:
                        {

                            _device.OnLprPlateReceived += new LprPlateReceivedHandler(_device_OnLprPlateReceived);

                            _device.OnCountPeopleReceived += new CountPeopleReceivedHandler(_device_OnCountPeopleReceived);

                            // This is the same shared timer as in the Inbio case: whichever of
                            // these devices first has gates creates it.
                            if (timerTagInbioSchedule == null)
                            {
                                gatesInbio = _acTrack.Gates.GetGatesDetailsByDevice(_device.IdDevice);
                                if (gatesInbio != null && gatesInbio.Rows.Count > 0)
                                {
                                    TimerCallback timerCallback = new TimerCallback(_device_OnInbioReaderSchedule);
                                    timerTagInbioSchedule = new Timer(timerCallback, null, 5000, 30000);
                                }
                            }

                            break;
                        }
                    case Devices.DeviceType.Pcbox:

                        // The period is secondsLinesSwitchTemplateDynamic times 1000 (20 gives
                        // 20000 ms), and the first tick comes after 5 s. A value of 0 makes the
                        // timer fire only once, and a second Add for the same id throws.
                        DataTable devicesPcbox = _acTrack.Devs.GetDevicesById(_device.IdDevice);
                        if (devicesPcbox != null && devicesPcbox.Rows.Count > 0)
                        {
                            TimerCallback timerCallback = new TimerCallback(_device_OnPCBoxTV);
                            timerPCBoxTV.Add(_device.IdDevice, new Timer(timerCallback, _device.IdDevice, 5000, Convert.ToInt32(devicesPcbox.Rows[0]["secondsLinesSwitchTemplateDynamic"]) * 1000));
                        }

                        break;
                    // Rails controllers get no handlers at all.
                    case Devices.DeviceType.InnerRailsController:
                    case Devices.DeviceType.OutterRailsController:
                    case Devices.DeviceType.RailsCloseLoop:
                        break;
                    // Dahua access and barrier devices only report people counts.
                    case Devices.DeviceType.DahuaAccess:
                    case Devices.DeviceType.DahuaBarrier:

                        _device.OnCountPeopleReceived += new CountPeopleReceivedHandler(_device_OnCountPeopleReceived);

                        break;

                    // Any other type gets the verify-user and connection handlers.
                    default:
                        {

                            _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                            _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                            _device.OnConnect += new ConnectDevice(_device_OnConnect);
                            _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);

                            break;
                        }
                }
            }
        }

        private void _device_OnLprPlateReceived(object sender, LprPlateReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(string.Format("_device_OnLprPlateReceived:  ip: {0}, name: {1}, plate: {2}, file: {3} ", e.Ip, e.DeviceName, e.Plate, e.FileName));

            // The plate is compared upper-cased, so "no plate" in any letter case is dropped
            // before any lookup.
            if (e.Plate.ToUpper() == "NO PLATE")
            {
                AccessUtils.AccessUtils.Log.Debug("No plate received, ignore");
                return;
            }

            // When the sender's IP is found in the devices table, that device replaces the id
            // carried by the event.
            string idDevice = e.IdDevice;
            DataTable device = _acTrack.Devs.GetDevicesByIp(e.Ip);
            if (device != null && device.Rows.Count > 0)
            {
                idDevice = device.Rows[0]["idDevices"].ToString();
            }

            string idDeviceProccess = null;
            int relay = 0;
            // ProccessPlate writes the device and relay to open through its ref arguments; "-1" in
            // either one means no access is granted.
            Shared.ProccessPlate(_acTrack.DataLayer.ClientId, idDevice, e.FileName, e.Plate, _acTrack.Devs, _acTrack.Gates, null, null, _acTrack.Param, null, _acTrack.VisitorMoviments, null, ref idDeviceProccess, ref relay, _acTrack.DataLayer);

            if (idDeviceProccess != "-1" && relay != -1)
            {
                // Access is granted through the connection held in _deviceList for the returned
                // id. This may be a different device from the one that read the plate.
                DeviceConnection _device = (DeviceConnection)_deviceList[idDeviceProccess];
                _acTrack.Devs.GrantAccess(idDeviceProccess, _device, relay);
            }
        }

        /// <summary>
        /// Forwards the event fields together with the shared AccessTrack tables.
        /// </summary>
        private void _device_OnCountPeopleReceived(object sender, CountPeopleReceived e)
        {
            ProccessCountPeople(_acTrack.Devs, _acTrack.Zones, _acTrack.AccessTimeZone, _acTrack.Holidays, e.IdDevice, e.Ip, e.NumberEntries, e.NumberExits, e.Type, e.DeviceName, e.Str);
        }

        /// <summary>
        /// Saves one people-count report and, when the device belongs to an access zone,
        /// re-evaluates that zone's occupancy. It is public and takes the tables as parameters, so
        /// it does not depend on which event called it.
        /// </summary>
        public void ProccessCountPeople(AccessLogic.AccessDevices.Devices devices, Zones zones, AccessTimeZone accessTimeZone, Holidays holidays, string idDevices, string ip, int numberEntries, int numberExits, int typeRegister, string deviceName, string str)
        {
            AccessUtils.AccessUtils.Log.Debug(string.Format("_device_OnCountPeopleReceived:  ip: {0}, name: {1}, string: {2} ", ip, deviceName, str));
            try
            {
                // Default type used when the device is not found; a found device row overrides it.
                string type = "ef7d0dac-8a14-409a-9ea6-55cbafc80aa2";

                // Looks the device up by id when no IP is given, otherwise by IP. The row's
                // idDevices then replaces the id that was passed in.
                DataTable device = string.IsNullOrEmpty(ip) ? devices.GetDevicesById(idDevices) : devices.GetDevicesByIp(ip);
                if (device != null && device.Rows.Count > 0)
                {
                    idDevices = device.Rows[0]["idDevices"].ToString();
                    type = device.Rows[0]["type"].ToString();
                }

                devices.UpdateDevicesLastCommunication(idDevices);

                // The day window runs from today's midnight to 23:59:59 today.
                DateTime minDate = DateTime.Now.Date;
                DateTime maxDate = minDate.AddDays(1).AddSeconds(-1);

                // For every type except this one, today's manual adjustments are added to the
                // reported values, skipping null columns. For example, 12 reported entries plus
                // manual rows of 3 and 2 give 17.
                if (type != "784a4bb1-4c4b-43e6-8207-e575c8643e60")
                {
                    DataTable countPeopleManualValue = devices.GetCountPeopleManualValuesByDevice(idDevices, minDate, maxDate);
                    if (countPeopleManualValue != null && countPeopleManualValue.Rows.Count > 0)
                    {
                        foreach (DataRow row in countPeopleManualValue.Rows)
                        {
                            if (row["numberEntries"] != DBNull.Value)
                            {
                                numberEntries = numberEntries + Convert.ToInt32(row["numberEntries"]);
                            }
                            if (row["numberExits"] != DBNull.Value)
                            {
                                numberExits = numberExits + Convert.ToInt32(row["numberExits"]);
                            }
                        }
                    }
                }

                // The totals, manual adjustments included, are what is stored and passed on below.
                devices.AddCountPeople(idDevices, numberEntries, numberExits, typeRegister);

                // For these three types the current hour's row is also updated from the difference
                // with the previous hour.
                if (type == "784a4bb1-4c4b-43e6-8207-e575c8643e58" ||
                    type == "784a4bb1-4c4b-43e6-8207-e575c8643e60" ||
                    type == "784a4bb1-4c4b-43e6-8207-e575c8643e61")
                {
                    UpdateDahuaDeviceCounts(devices, idDevices, numberEntries, numberExits);
                }

                // Only the first zone row returned for the device is processed.
                DataTable dtZone = zones.getAccessZonesByDevice(idDevices);
                if (dtZone != null && dtZone.Rows.Count > 0)
                {
                    ProcessAccessZones(devices, zones, accessTimeZone, holidays, dtZone.Rows[0], idDevices);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the zone and relay steps, is logged and swallowed
                // here, so the event source never sees it.
                AccessUtils.AccessUtils.Log.Error("Error process CountPeople", ex);
            }
        }

        private void UpdateDahuaDeviceCounts(AccessLogic.AccessDevices.Devices devices, string idDevices, int numberEntries, int numberExits)
        {
            // Because countPeopleRegister are counted during an hour, we need to save entry and exit difference in this hour to calculator devices counts.

            DateTime currentDateTime = DateTime.Now;
            // At 14:37:12, for example, the window is 14:00:00 to 14:59:59, and the previous-hour
            // query covers 13:00:00 to 13:59:59.
            DateTime startDateTime = currentDateTime.Date.AddHours(currentDateTime.Hour);
            DateTime endDateTime = startDateTime.AddHours(1).AddSeconds(-1);

            DataTable dtLastHour = devices.GetCountPeople(idDevices, startDateTime.AddHours(-1), endDateTime.AddHours(-1), "");
            // Each current-hour value is the reported total minus the first previous-hour row's
            // value, taken separately for entries and exits.
            int countEntry = GetNumberOfEntriesExits(dtLastHour, numberEntries, "entryValue");
            int countExits = GetNumberOfEntriesExits(dtLastHour, numberExits, "exitValue");

            DataTable dtCountPeople = devices.GetCountPeopleType(idDevices, startDateTime, endDateTime);
            // Only the first matching row for the current hour is updated.
            if (dtCountPeople != null && dtCountPeople.Rows.Count > 0)
            {
                // hour already exist, update current counting
                devices.UpdateCountPeopleCount(dtCountPeople.Rows[0]["idCountPeople"].ToString(), countEntry, countExits);
            }
            else
            {
                // new hour, register all counting
                devices.AddCountPeople(idDevices, countEntry, countExits, 1);
            }
        }

        /// <summary>
        /// Returns currentCount minus the first row's value in column, floored at 0; with no rows
        /// it returns currentCount unchanged. For example, 25 now and 18 last hour give 7, while 10
        /// now and 14 last hour give 0.
        /// </summary>
        public int GetNumberOfEntriesExits(DataTable dtLastHour, int currentCount, string column)
        {
            int lastCount = 0;
            if (dtLastHour != null && dtLastHour.Rows.Count > 0)
            {
                lastCount = Convert.ToInt32(dtLastHour.Rows[0][column]);
            }

            int value = currentCount - lastCount;

            return value < 0 ? 0 : value;
        }

        private void ProcessAccessZones(AccessLogic.AccessDevices.Devices devices, Zones zones, AccessTimeZone accessTimeZone, Holidays holidays, DataRow zoneRow, string idDevices)
        {
            int maxCapacity = Convert.ToInt32(zoneRow["maxCapacity"]);
            string idAccessZones = zoneRow["idAccessZones"].ToString();
            string idTimeZones = zoneRow["idTimeZones"].ToString();

            // Capacity is checked only while the zone's time zone is active, as decided by
            // CheckIfInsideTimezone with its last argument set to true.
            bool isInsideTimezone = CheckIfInsideTimezone(accessTimeZone, holidays, idTimeZones, true);

            if (isInsideTimezone)
            {
                string idDevicesRelayControl = zoneRow["idDevicesRelayControl"].ToString();
                string idDevicesRelayControl2 = zoneRow["idDevicesRelayControl2"].ToString();
                // These conversions run before the check below. A null in any of these columns
                // throws and is logged by ProccessCountPeople, even when capacity control is off.
                int relayNumber = Convert.ToInt32(zoneRow["relayNumber"]);
                int relayNumber2 = Convert.ToInt32(zoneRow["relayNumber2"]);
                bool inverse = Convert.ToBoolean(zoneRow["inverse"]);
                bool inverse2 = Convert.ToBoolean(zoneRow["inverse2"]);
                int lastOpenCloseStatus = Convert.ToInt32(zoneRow["lastOpenCloseStatus"]);
                bool ignoreAutomaticClose = Convert.ToBoolean(zoneRow["ignoreAutomaticClose"]);
                // The Hashtable indexer returns null for a missing key. objDevice is therefore
                // null when the relay device is not in _deviceList, such as a keyboard device, and
                // is passed on as null.
                DeviceConnection objDevice = (DeviceConnection)_deviceList[idDevicesRelayControl];

                // Capacity control needs a positive maximum capacity, a non-empty relay device id
                // other than this fixed one, and a relay number above 0.
                if (maxCapacity > 0 && !string.IsNullOrEmpty(idDevicesRelayControl) && idDevicesRelayControl != "1b427d1e-48e0-43b4-b960-30020af78eaa" && relayNumber > 0)
                {
                    ProcessDeviceCapacity(devices, zones, idAccessZones, idDevices, maxCapacity, idDevicesRelayControl, relayNumber, lastOpenCloseStatus, ignoreAutomaticClose, objDevice, idDevicesRelayControl2, relayNumber2, inverse, inverse2);
                }
            }
        }

        private void ProcessDeviceCapacity(AccessLogic.AccessDevices.Devices devices, Zones zones, string idAccessZones, string idDevices, int maxCapacity, string idDevicesRelayControl, int relayNumber, int lastOpenCloseStatus, bool ignoreAutomaticClose, DeviceConnection objDevice, string idDevicesRelayControl2, int relayNumber2, bool inverse, bool inverse2)
        {
            DataTable zoneDevices = zones.GetAllAccessZonesDevices(idAccessZones);

            
            // A zone with no devices changes nothing: no log row, relay update or panel update is
            // made.
            if (zoneDevices == null || zoneDevices.Rows.Count == 0)
                return;

            StringBuilder listDevices = new StringBuilder();
            
            List<DataTable> dtLedPanelMessages = new List<DataTable>();
            // Builds a quoted, comma-separated id list such as 'a', 'b' for the last-count query.
            // It also collects the LED-panel message tables of zone devices of the type checked
            // below.
            foreach (DataRow row in zoneDevices.Rows)
            {
                if (listDevices.Length > 0)
                {
                    listDevices.Append(", ");
                }
                listDevices.Append(string.Format("'{0}'", row["idDevices"]));

                if (row["type"].ToString() == "784a4bb1-4c4b-43e6-8207-e575c8643e55")
                {
                    dtLedPanelMessages.Add(devices.GetDevicesLedPanelMessages(row["idDevices"].ToString()));
                }
            }

            string listIdDevices = listDevices.ToString();
            int registerNumber = GetNumberRegister(devices, listIdDevices);

            // Zero-padded to four digits for the panels, so 7 becomes "0007"; longer numbers such
            // as 12345 stay as they are.
            string registerCapacity = registerNumber.ToString().PadLeft(4, '0');
            // Reaching capacity counts as full, so 50 of 50 sets closeEvent.
            bool closeEvent = registerNumber >= maxCapacity;
            // A capacity log row is written on every report, whether or not the open or closed
            // state changed.
            devices.AddAccessZonesCapacityLog(idAccessZones, closeEvent ? 1 : 0, registerNumber, maxCapacity);

            // Relays are updated before the LED panels, and both receive the same closeEvent.
            UpdateRelayStatus(devices, zones, closeEvent, idAccessZones, idDevicesRelayControl, relayNumber, lastOpenCloseStatus, ignoreAutomaticClose, objDevice, idDevicesRelayControl2, relayNumber2, inverse, inverse2);
            UpdateLedPanels(devices, closeEvent, registerCapacity, dtLedPanelMessages);
        }

        /// <summary>
        /// Sums entry minus exit over the rows returned for the listed devices, reading empty
        /// values as 0, and floors the total at 0. For example, rows (30,10) and (5,20) give 20 −
        /// 15 = 5, while a single row (2,9) gives 0.
        /// </summary>
        private int GetNumberRegister(AccessLogic.AccessDevices.Devices devices, string listIdDevices)
        {
            int registerNumber = 0;
            DataTable dtLastCount = devices.GetLastCountPeopleRegisterByDevices(listIdDevices);
            if (dtLastCount != null && dtLastCount.Rows.Count > 0)
            {
                foreach (DataRow row in dtLastCount.Rows)
                {
                    int entryValue = row["entryValue"].ToString() != "" ? Convert.ToInt32(row["entryValue"]) : 0;
                    int exitValue = row["exitValue"].ToString() != "" ? Convert.ToInt32(row["exitValue"]) : 0;
                    registerNumber = registerNumber + (entryValue - exitValue);
                }
            }

            return registerNumber < 0 ? 0 : registerNumber;
        }
    }
}
