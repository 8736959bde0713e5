/*
 * Reads the doors and gates tables for one device at a time. Doors is both the loader and the
 * record for one door: GetDeviceDoors builds a new Doors per row and files them by door id under
 * the device id in the caller's table.
 */
using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessDevices
{
    public class Doors
    {
        public enum DoorMovType { STOPED, OPENING, CLOSING }

        private DataLayer _dataLayer;

        public int IdDoor;
        public string DoorTypeName;

        public Doors(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        /// <summary>
        /// Changes the passed table and returns that same instance; a second call for a device
        /// replaces its doors, and a device with none gets an empty table.
        /// </summary>
        public Hashtable GetDeviceDoors(Hashtable deviceDoors, string idDevices)
        {
            Hashtable doors = new Hashtable();
            foreach (DataRow row in _dataLayer.Query("SELECT * FROM doors WHERE idDevices = @0", idDevices).Rows)
            {
                Doors door = new Doors(_dataLayer);
                door.IdDoor = Convert.ToInt32(row["idDoors"]);
                door.DoorTypeName = row["doorTypeName"].ToString();
                doors[door.IdDoor] = door;
            }
            deviceDoors[idDevices] = doors;
            return deviceDoors;
        }
    }

    public class Gates
    {
        private DataLayer _dataLayer;

        public Gates(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public DataTable GetGatesDetailsByDevice(string idDevices)
        {
            return _dataLayer.Query("SELECT * FROM gates WHERE idDevices = @0", idDevices);
        }
    }
}
