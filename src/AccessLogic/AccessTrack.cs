/*
 * Builds one DataLayer for the database file and hands it to each repository, so they all share
 * one database. DataLayer must come first: its constructor runs the schema, and Devices reads the
 * devices table as soon as it is built.
 */
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    public class AccessTrack
    {
        public DataLayer DataLayer;
        public Devices Devs;
        public Doors Doors;
        public Gates Gates;
        public Zones Zones;
        public Param Param;
        public VisitorMoviments VisitorMoviments;
        public AccessTimeZone AccessTimeZone;
        public Holidays Holidays;
        public ParkingLotsPanels ParkingLotsPanels;

        public AccessTrack(string databaseFile)
        {
            DataLayer = new DataLayer(databaseFile);
            Devs = new Devices(DataLayer);
            Doors = new Doors(DataLayer);
            Gates = new Gates(DataLayer);
            Zones = new Zones(DataLayer);
            Param = new Param(DataLayer);
            VisitorMoviments = new VisitorMoviments(DataLayer);
            AccessTimeZone = new AccessTimeZone(DataLayer);
            Holidays = new Holidays(DataLayer);
            ParkingLotsPanels = new ParkingLotsPanels(DataLayer);
        }
    }

    public class Param
    {
        private DataLayer _dataLayer;

        public Param(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public string GetValue(string name)
        {
            System.Data.DataTable dt = _dataLayer.Query("SELECT value FROM param WHERE name = @0", name);
            // A missing name and a stored empty or null value all give "", so callers cannot tell
            // them apart.
            return dt.Rows.Count > 0 ? dt.Rows[0]["value"].ToString() : "";
        }
    }
}
