/*
 * Handles the events that device connections and schedule callbacks raise for DeviceManager. Card,
 * tag, log, push and keypad events all reach VerifyUserAccess, which checks the user, the device's
 * gate and the user's time zone, records the moviment and opens the relay. Loop inputs go through
 * the shared IN_OUT_SensorsSequence, and each counted passage refreshes the lot's panels. The
 * schedule callbacks drive gate relays from time zones and rotate LED messages, and every relay
 * command goes through SwitchRelay.
 */
using AccessLogic.AccessEntities;
using DeviceConnections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        private void UpdateDeviceLastCommunication(string idDevice)
        {
            _acTrack.Devs.UpdateDevicesLastCommunication(idDevice);
        }

        private void _device_OnConnect(object sender, DeviceEventReceived e)
        {
            AccessUtils.AccessUtils.Log.Info("Device connected : " + ((DeviceConnection)sender).Name);
            UpdateDeviceLastCommunication(e.IdDevice);
        }

        private void _device_OnDisconnect(object sender, DeviceEventReceived e)
        {
            AccessUtils.AccessUtils.Log.Warn("Device disconnected : " + ((DeviceConnection)sender).Name + "! " + ((DeviceConnection)sender).LastErrorString);
        }

        private void _device_OnErrorConnectingDevice(object sender, DeviceEventReceived e)
        {
            AccessUtils.AccessUtils.Log.Error("Error connecting device : " + ((DeviceConnection)sender).Name + "! " + ((DeviceConnection)sender).LastErrorString);
        }

        private void panel_OnConnect(string ipPanel)
        {
            AccessUtils.AccessUtils.Log.Info("Panel connected : " + ipPanel);
        }

        private void panel_OnDisconnect(string ipPanel)
        {
            AccessUtils.AccessUtils.Log.Warn("Panel disconnected : " + ipPanel);
        }

        private void panel_OnError(string ipPanel, Exception ex)
        {
            AccessUtils.AccessUtils.Log.Error("Error on panel : " + ipPanel, ex);
        }

        /// <summary>
        /// Opens the device's gate for a known card inside its user's time zone, and records the moviment
        /// </summary>
        private void VerifyUserAccess(string idDevice, string card)
        {
            // Both fields take the code before any check, so they hold it even for unknown or
            // denied codes.
            readedCard = card;
            _readedCardNumber = card;

            DataTable user = _acTrack.Devs.GetUsersByCard(card);
            DataTable gate = _acTrack.Gates.GetGatesDetailsByDevice(idDevice);
            // && stops at the first failure, so user.Rows[0] is read only when a user exists, and
            // the time zone query runs only when the device also has a gate; on a holiday access
            // is denied.
            bool granted = user.Rows.Count > 0 && gate.Rows.Count > 0 &&
                CheckIfInsideTimezone(_acTrack.AccessTimeZone, _acTrack.Holidays, user.Rows[0]["idTimeZones"].ToString(), true);

            _acTrack.VisitorMoviments.AddMoviment(idDevice, card, "", granted);

            if (granted)
            {
                // Only the first gate row's relay opens; the connection comes from AllDevices,
                // which is filled when Devices is built, so the device must have been in the table
                // by then.
                _acTrack.Devs.GrantAccess(idDevice, (DeviceConnection)_acTrack.Devs.AllDevices[idDevice], Convert.ToInt32(gate.Rows[0]["relay"]));
            }
            else
            {
                AccessUtils.AccessUtils.Log.Info("Access denied, card : " + card + " device : " + idDevice);
            }
        }

        private void _device_OnVerifyUser(object sender, DeviceEventReceived e)
        {
            // Card, Kimaldi, Anviz, UHF tag, log, Virdi, push and keypad events all pass their
            // number to the same check, so a keypad code is looked up in users.card just like a
            // card.
            VerifyUserAccess(e.IdDevice, e.Number);
        }

        private void _device_OnCardVerifyKimaldi(object sender, DeviceEventReceived e)
        {
            VerifyUserAccess(e.IdDevice, e.Number);
        }

        private void _device_OnVerifyUserAnviz(object sender, DeviceEventReceived e)
        {
            VerifyUserAccess(e.IdDevice, e.Number);
        }

        private void _device_OnTagUHFReceived(object sender, DeviceEventReceived e)
        {
            VerifyUserAccess(e.IdDevice, e.Number);
        }

        private void _device_OnLogEvent(string idDevice, string card)
        {
            VerifyUserAccess(idDevice, card);
        }

        private void _device_OnLogEventVirdi(string idDevice, string card)
        {
            VerifyUserAccess(idDevice, card);
        }

        private void _device_OnPushEvent(string idDevice, string card)
        {
            VerifyUserAccess(idDevice, card);
        }

        private void keyManag_OnResultKeyboard(string idDevice, string code)
        {
            VerifyUserAccess(idDevice, code);
        }

        private void _device_OnKimaldiButtonClick(object sender, DeviceEventReceived e)
        {
            // A button opens the relay numbered by e.Input directly, with no user check, time zone
            // check or moviment record.
            _acTrack.Devs.GrantAccess(e.IdDevice, (DeviceConnection)sender, e.Input);
        }

        private void _device_OnKimaldiKey(object sender, DeviceEventReceived e)
        {
            // the device's KeyboardManager builds the code
            UpdateDeviceLastCommunication(e.IdDevice);
        }

        private void _device_DoorStatusHandler(object sender, DeviceEventReceived e)
        {
            // Enum.Parse takes a case-sensitive member name or a number (STOPED 0, OPENING 1,
            // CLOSING 2); an unknown name throws ArgumentException out of this handler.
            _currentMovimentDevice[e.IdDevice] = (AccessLogic.AccessDevices.Doors.DoorMovType)Enum.Parse(typeof(AccessLogic.AccessDevices.Doors.DoorMovType), e.Number);
        }

        /// <summary>
        /// Parking lot loop sensors: a counted passage sends the free places to the lot's panels
        /// </summary>
        private void _device_OnKimaldiDigitalInput(object sender, DeviceEventReceived e)
        {
            lock (_deviceDigitalInputs)
            {
                if (!_deviceDigitalInputs.ContainsKey(e.IdDevice))
                    _deviceDigitalInputs.Add(e.IdDevice, new Hashtable());
                // This lock guards only the per-input state table; the sequencer takes its own
                // lock next.
                _deviceDigitalInputs[e.IdDevice][e.Input] = e.State == 1;
            }

            // Panels refresh only when Process reports a counted passage; AddMoviment has already
            // updated occupied, so FreePlaces includes this car: capacity 50 with 49 occupied
            // sends "0" after an entry.
            if (_in_Out_Sequence.Process(e.IdDevice, e.Input, e.State))
            {
                foreach (ParkingLotsPanels lotPanel in _acTrack.ParkingLotsPanels.GetAllParkingLotsPanelsColl())
                {
                    if (lotPanel.IdDevices == e.IdDevice)
                    {
                        _panelsList[lotPanel.DisplayPanel.IdPanels].SendText(lotPanel.FreePlaces.ToString());
                    }
                }
            }
        }

        private void _device_OnInbioEventTrigger(object sender, DeviceEventReceived e)
        {
            DeviceConnection device = (DeviceConnection)sender;
            LprPlateReceived plate = new LprPlateReceived { IdDevice = e.IdDevice, Ip = device.Ip, DeviceName = device.Name, Plate = e.Number, FileName = "" };
            // e.Number, the whole event text, becomes the plate and the file name is left empty,
            // so this trigger follows the same plate path as a camera read.
            _device_OnLprPlateReceived(sender, plate);
        }

        private void _device_OnInbioReaderSchedule(object state)
        {
            try
            {
                // One exception ends the loop, so the devices after the failing one are skipped on
                // that run; the catch keeps the error inside the callback.
                foreach (string idDevice in _deviceList.Keys)
                {
                    UpdateGatesSchedule(idDevice);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error on gates schedule", ex);
            }
        }

        private void _device_OnUHFReaderSchedule(object sender, DeviceEventReceived e)
        {
            UpdateGatesSchedule(e.IdDevice);
        }

        /// <summary>
        /// Holds each gate of the device that has a time zone open inside it and closed outside
        /// </summary>
        private void UpdateGatesSchedule(string idDevice)
        {
            DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
            foreach (DataRow gate in _acTrack.Gates.GetGatesDetailsByDevice(idDevice).Rows)
            {
                // A gate with no time zone, null included, is left as it is; the others get a
                // command on every run even when nothing changed, and they close on a holiday.
                if (gate["idTimeZones"].ToString() != "")
                {
                    SwitchRelay(device, Convert.ToInt32(gate["relay"]), !CheckIfInsideTimezone(_acTrack.AccessTimeZone, _acTrack.Holidays, gate["idTimeZones"].ToString(), true));
                }
            }
        }

        private void _device_OnPCBoxTV(object state)
        {
            string idDevice = (string)state;
            try
            {
                DataTable messages = _acTrack.Devs.GetDevicesLedPanelMessages(idDevice);
                if (messages.Rows.Count == 0)
                    return;

                // The first call shows row 0, then (last + 1) % count: with 3 messages the order
                // is 0, 1, 2, 0; if the list shrinks to 2 after index 3, the next index is (3 + 1)
                // % 2 = 0.
                int index = dicLastIndex.ContainsKey(idDevice) ? (dicLastIndex[idDevice] + 1) % messages.Rows.Count : 0;
                dicLastIndex[idDevice] = index;
                ((DeviceConnection)_deviceList[idDevice]).SendMessage(messages.Rows[index]["message"].ToString());
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error showing message on device " + idDevice, ex);
            }
        }

        /// <summary>
        /// True when now falls in an interval of today's weekday, false on a holiday when asked
        /// </summary>
        public bool CheckIfInsideTimezone(AccessTimeZone accessTimeZone, Holidays holidays, string idTimeZones, bool checkHolidays)
        {
            DateTime now = DateTime.Now;
            if (checkHolidays && holidays.IsHoliday(now))
                return false;

            foreach (DataRow row in accessTimeZone.GetTimeZoneIntervals(idTimeZones).Rows)
            {
                // DayOfWeek counts Sunday as 0 through Saturday as 6, so weekDay must use that
                // numbering; both bounds are inclusive, and a row with startTime after endTime
                // matches no time.
                if (Convert.ToInt32(row["weekDay"]) == (int)now.DayOfWeek &&
                    TimeSpan.Parse(row["startTime"].ToString()) <= now.TimeOfDay && now.TimeOfDay <= TimeSpan.Parse(row["endTime"].ToString()))
                    return true;
            }
            // No matching row, or an idTimeZones with no rows at all, gives false.
            return false;
        }

        private void UpdateRelayStatus(AccessLogic.AccessDevices.Devices devices, Zones zones, bool closeEvent, string idAccessZones, string idDevicesRelayControl, int relayNumber, int lastOpenCloseStatus, bool ignoreAutomaticClose, DeviceConnection objDevice, string idDevicesRelayControl2, int relayNumber2, bool inverse, bool inverse2)
        {
            int status = closeEvent ? 1 : 0;
            // status is 1 for close and 0 for open; nothing is sent when the zone already has that
            // status, or when a close arrives while automatic close is ignored.
            if (status == lastOpenCloseStatus || (closeEvent && ignoreAutomaticClose))
                return;

            // closeEvent != inverse flips the command: a close with inverse false closes the
            // relay, and a close with inverse true opens it.
            SwitchRelay(objDevice, relayNumber, closeEvent != inverse);
            // The second relay is used only with a device id and a relay number above 0, so relay
            // 0 there means none.
            if (!string.IsNullOrEmpty(idDevicesRelayControl2) && relayNumber2 > 0)
            {
                SwitchRelay((DeviceConnection)_deviceList[idDevicesRelayControl2], relayNumber2, closeEvent != inverse2);
            }

            zones.UpdateLastOpenCloseStatus(idAccessZones, status);
        }

        private void SwitchRelay(DeviceConnection device, int relay, bool close)
        {
            if (close)
                device.CloseRelay(relay);
            else
                device.OpenRelay(relay);
        }

        private void UpdateLedPanels(AccessLogic.AccessDevices.Devices devices, bool closeEvent, string registerCapacity, List<DataTable> dtLedPanelMessages)
        {
            foreach (DataTable dt in dtLedPanelMessages)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Each row sends only on its matching event, as message + " " +
                    // registerCapacity, so "Full" with "50/50" gives "Full 50/50".
                    if (Convert.ToBoolean(row["closeEvent"]) == closeEvent)
                    {
                        ((DeviceConnection)_deviceList[row["idDevices"].ToString()]).SendMessage(row["message"] + " " + registerCapacity);
                    }
                }
            }
        }
    }
}
