using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using System;
using System.Data;

namespace AccessLogic
{
    public static class Shared
    {
        /// <summary>
        /// Finds the plate's user and the device's gate, records the moviment and returns the device and relay to open ("-1" and -1 when refused)
        /// </summary>
        public static void ProccessPlate(string clientId, string idDevice, string fileName, string plate, Devices devices, Gates gates, Doors doors, Zones zones, Param param, AccessTimeZone accessTimeZone, VisitorMoviments visitorMoviments, Holidays holidays, ref string idDeviceProccess, ref int relay, DataLayer dataLayer)
        {
            DataTable user = devices.GetUsersByPlate(plate);
            DataTable gate = gates.GetGatesDetailsByDevice(idDevice);
            // Refused when the plate has no user or the device has no gate; no time-zone or
            // holiday check is made here.
            bool granted = user.Rows.Count > 0 && gate.Rows.Count > 0;

            idDeviceProccess = granted ? idDevice : "-1";
            // Only the first gate row's relay is used.
            relay = granted ? Convert.ToInt32(gate.Rows[0]["relay"]) : -1;

            // Recorded whether or not access was granted, together with the image file name.
            visitorMoviments.AddMoviment(idDevice, plate, fileName, granted);
        }
    }
}
