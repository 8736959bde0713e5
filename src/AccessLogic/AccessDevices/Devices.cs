/*
 * Loads the devices table once at construction, keeping the rows in DtDevices and one
 * DeviceConnection per row in AllDevices. The static helpers look up a row in whatever devices
 * table the caller passes. The instance methods run a fresh query or write through the shared
 * DataLayer on every call. Besides devices, they read users by card or plate, keep people-counter
 * registers and write zone capacity logs, and GrantAccess logs and sends the open command for one
 * relay.
 */
using DeviceConnections;
using KimaldiKeyboardManager;
using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessDevices
{
    public class Devices
    {
        public enum DeviceType
        {
            // 0 is no known type: such a device gets the default events
            ControladoraECCU = 1, Rodonite, ControlCardKimaldi, ControlKimaldiKeyb, IM01A, HPX281, HHTerminal, SF600, InbioPro, InbioBio,
            InbioEventTrigger, InbioPlate, UHFWG26, DirisA30, DirisA30Plus, DirisA40, SupremaFace, SupremaBioEntry, IdFaceBox, GuardianSmile,
            SupremaWeb, SupremaBioStation, SupremaXStation, AccessLpr, YK241AH, VirdiExpc, Dahua, ZK3960, Pcbox, InnerRailsController,
            OutterRailsController, RailsCloseLoop, DahuaAccess, DahuaBarrier
        }

        private DataLayer _dataLayer;

        /// <summary>
        /// Filled once in the constructor and never reloaded, so rows added to the devices table
        /// later reach neither this table nor AllDevices.
        /// </summary>
        public DataTable DtDevices;

        /// <summary>
        /// idDevices - DeviceConnection, every device
        /// </summary>
        public Hashtable AllDevices = new Hashtable();

        public Devices(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
            DtDevices = _dataLayer.Query("SELECT * FROM devices");

            foreach (DataRow row in DtDevices.Rows)
            {
                // Keys are the id as text, so lookups need a string such as "5", not the int 5; a
                // repeated id keeps only the connection of its last row.
                AllDevices[row["idDevices"].ToString()] = new DeviceConnection(row);
            }
        }

        public static DeviceType GetDeviceType(DataTable dtDevices, string idDevices)
        {
            DeviceType devType;
            // The TryParse result is ignored, so text that is neither a member name nor a number
            // leaves devType at 0, while numeric text such as "3" gives ControlCardKimaldi; an id
            // with no row makes the [0] index throw.
            Enum.TryParse(dtDevices.Select("idDevices = '" + idDevices + "'")[0]["deviceType"].ToString(), out devType);
            return devType;
        }

        public static bool IsParkingLotControler(DataTable dtDevices, string idDevices)
        {
            return Convert.ToBoolean(dtDevices.Select("idDevices = '" + idDevices + "'")[0]["parkingLotControler"]);
        }

        public KeyboardManager.AutenticationType GetAutenticationType(string idDevices)
        {
            // Reads a fresh row rather than DtDevices; the cast does not check range, so 0 is
            // UserCode, 1 is UserPhotoCard and any other number is an unnamed value.
            return (KeyboardManager.AutenticationType)Convert.ToInt32(GetDevicesById(idDevices).Rows[0]["autenticationType"]);
        }

        public DataTable GetDevicesById(string idDevices)
        {
            return _dataLayer.Query("SELECT * FROM devices WHERE idDevices = @0", idDevices);
        }

        public DataTable GetDevicesByIp(string ip)
        {
            return _dataLayer.Query("SELECT * FROM devices WHERE ip = @0", ip);
        }

        public void UpdateDevicesLastCommunication(string idDevices)
        {
            _dataLayer.Execute("UPDATE devices SET lastCommunication = datetime('now', 'localtime') WHERE idDevices = @0", idDevices);
        }

        public void GrantAccess(string idDevices, DeviceConnection device, int relay)
        {
            AccessUtils.AccessUtils.Log.Info("Access granted, device : " + idDevices + " relay : " + relay);
            // idDevices is used only in the log line; the command goes to device, so the caller
            // must pass the connection that owns the relay.
            device.OpenRelay(relay);
        }

        public DataTable GetUsersByCard(string card)
        {
            return _dataLayer.Query("SELECT * FROM users WHERE card = @0", card);
        }

        public DataTable GetUsersByPlate(string plate)
        {
            return _dataLayer.Query("SELECT * FROM users WHERE plate = @0", plate);
        }

        public DataTable GetCountPeopleManualValuesByDevice(string idDevices, DateTime from, DateTime to)
        {
            // DataLayer turns from and to into yyyy-MM-dd HH:mm:ss text and BETWEEN includes both
            // ends, so 10:00 to 11:00 also returns a row dated exactly 11:00:00.
            return _dataLayer.Query("SELECT * FROM countPeopleManualValues WHERE idDevices = @0 AND date BETWEEN @1 AND @2", idDevices, from, to);
        }

        public void AddCountPeople(string idDevices, int entryValue, int exitValue, int type)
        {
            _dataLayer.Execute("INSERT INTO countPeople (idDevices, entryValue, exitValue, type, date) VALUES (@0, @1, @2, @3, datetime('now', 'localtime'))", idDevices, entryValue, exitValue, type);
        }

        /// <summary>
        /// Registers of the device between the dates, newest first, of the type when not empty
        /// </summary>
        public DataTable GetCountPeople(string idDevices, DateTime from, DateTime to, string type)
        {
            return _dataLayer.Query("SELECT * FROM countPeople WHERE idDevices = @0 AND date BETWEEN @1 AND @2 AND (@3 = '' OR type = @3) ORDER BY idCountPeople DESC", idDevices, from, to, type);
        }

        public DataTable GetCountPeopleType(string idDevices, DateTime from, DateTime to)
        {
            // Only type 1 rows, which are the ones GetLastCountPeopleRegisterByDevices leaves out.
            return GetCountPeople(idDevices, from, to, "1");
        }

        public void UpdateCountPeopleCount(string idCountPeople, int entryValue, int exitValue)
        {
            _dataLayer.Execute("UPDATE countPeople SET entryValue = @1, exitValue = @2 WHERE idCountPeople = @0", idCountPeople, entryValue, exitValue);
        }

        /// <summary>
        /// Last register (not hourly) of each device of the quoted list
        /// </summary>
        public DataTable GetLastCountPeopleRegisterByDevices(string listIdDevices)
        {
            // The list is pasted into the SQL as written, e.g. '3','7'; for each device the
            // subquery keeps the highest idCountPeople among rows whose type is not 1, and the
            // outer query returns those full rows.
            return _dataLayer.Query("SELECT * FROM countPeople WHERE idCountPeople IN (SELECT MAX(idCountPeople) FROM countPeople WHERE type <> 1 AND idDevices IN (" + listIdDevices + ") GROUP BY idDevices)");
        }

        public DataTable GetDevicesLedPanelMessages(string idDevices)
        {
            // Rowid order is the order in which _device_OnPCBoxTV cycles through the messages.
            return _dataLayer.Query("SELECT * FROM devicesLedPanelMessages WHERE idDevices = @0 ORDER BY rowid", idDevices);
        }

        public void AddAccessZonesCapacityLog(string idAccessZones, int closeEvent, int registerNumber, int maxCapacity)
        {
            // With no column list, the four values and the timestamp must match the table's column
            // order.
            _dataLayer.Execute("INSERT INTO accessZonesCapacityLog VALUES (@0, @1, @2, @3, datetime('now', 'localtime'))", idAccessZones, closeEvent, registerNumber, maxCapacity);
        }
    }
}
