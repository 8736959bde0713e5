/*
 * Plain database access for access zones, time zone intervals, holidays and visitor moviments.
 * Each class holds the shared DataLayer and runs one statement per call.
 */
using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    public class Zones
    {
        private DataLayer _dataLayer;

        public Zones(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public DataTable getAccessZonesByDevice(string idDevices)
        {
            // A device that belongs to several zones gives one row per zone.
            return _dataLayer.Query("SELECT z.* FROM accessZones z JOIN accessZonesDevices d ON d.idAccessZones = z.idAccessZones WHERE d.idDevices = @0", idDevices);
        }

        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            return _dataLayer.Query("SELECT d.idDevices, v.type FROM accessZonesDevices d JOIN devices v ON v.idDevices = d.idDevices WHERE d.idAccessZones = @0", idAccessZones);
        }

        public void UpdateLastOpenCloseStatus(string idAccessZones, int lastOpenCloseStatus)
        {
            // UpdateRelayStatus writes 1 here after a close and 0 after an open.
            _dataLayer.Execute("UPDATE accessZones SET lastOpenCloseStatus = @1 WHERE idAccessZones = @0", idAccessZones, lastOpenCloseStatus);
        }
    }

    public class AccessTimeZone
    {
        private DataLayer _dataLayer;

        public AccessTimeZone(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public DataTable GetTimeZoneIntervals(string idTimeZones)
        {
            return _dataLayer.Query("SELECT * FROM timeZones WHERE idTimeZones = @0", idTimeZones);
        }
    }

    public class Holidays
    {
        private DataLayer _dataLayer;

        public Holidays(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public bool IsHoliday(DateTime date)
        {
            // The date goes in as yyyy-MM-dd text and is compared with =, so it matches only
            // holiday rows stored as a date with no time part.
            return _dataLayer.Query("SELECT * FROM holidays WHERE date = @0", date.ToString("yyyy-MM-dd")).Rows.Count > 0;
        }
    }

    public class VisitorMoviments
    {
        private DataLayer _dataLayer;

        public VisitorMoviments(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public void AddMoviment(string idDevices, string identifier, string fileName, bool granted)
        {
            // With no column list, the values go in table column order, with granted as 1 or 0 and
            // a local timestamp last.
            _dataLayer.Execute("INSERT INTO moviments VALUES (@0, @1, @2, @3, datetime('now', 'localtime'))", idDevices, identifier, fileName, granted ? 1 : 0);
        }
    }
}
