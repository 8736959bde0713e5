using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace AccessLogic.AccessEntities
{
    public class Moviments
    {
        public enum MovDirectionType { IN, OUT, BOTH }
    }

    /// <summary>
    /// Occupation of the parking lot of a controller
    /// </summary>
    public class ParkingLotSensors
    {
        private DataLayer _dataLayer;

        public ParkingLotSensors(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public void AddMoviment(string idDevices, Moviments.MovDirectionType direction)
        {
            _dataLayer.Execute("UPDATE parkingLots SET occupied = MAX(0, occupied + @1) WHERE idDevices = @0", idDevices, direction == Moviments.MovDirectionType.IN ? 1 : -1);
        }
    }

    /// <summary>
    /// Counts the cars passing two loops: input 1 the outer, 2 the inner.
    /// 1 then 2, then both clear, is a car in; 2 then 1 a car out.
    /// </summary>
    public class IN_OUT_SensorsSequence
    {
        private Moviments.MovDirectionType _direction;
        private ParkingLotSensors _sensors;
        // idDevices - loops occupied now (input - true), and the order they were occupied in
        private Dictionary<string, Hashtable> _occupied = new Dictionary<string, Hashtable>();
        private Dictionary<string, string> _order = new Dictionary<string, string>();

        public IN_OUT_SensorsSequence(DataLayer dataLayer, Moviments.MovDirectionType direction, ParkingLotSensors sensors)
        {
            _direction = direction;
            _sensors = sensors;
        }

        /// <summary>
        /// Takes a loop's state, returns true when a passage is counted
        /// </summary>
        public bool Process(string idDevices, int input, int state)
        {
            lock (this)
            {
                if (!_occupied.ContainsKey(idDevices))
                {
                    _occupied[idDevices] = new Hashtable();
                    _order[idDevices] = "";
                }

                if (state == 1)
                {
                    _occupied[idDevices][input] = true;
                    if (!_order[idDevices].Contains(input.ToString()))
                        _order[idDevices] += input;
                    return false;
                }

                _occupied[idDevices].Remove(input);
                if (_occupied[idDevices].Count > 0)
                    return false;

                string order = _order[idDevices];
                _order[idDevices] = "";

                Moviments.MovDirectionType direction = order == "12" ? Moviments.MovDirectionType.IN : Moviments.MovDirectionType.OUT;
                if (order.Length < 2 || (_direction != Moviments.MovDirectionType.BOTH && direction != _direction))
                    return false;

                _sensors.AddMoviment(idDevices, direction);
                return true;
            }
        }
    }

    public class ParkingLotsPanelsCollection : List<ParkingLotsPanels>
    {
    }

    public class Panels
    {
        public string IdPanels;
        public string IpAdress;
        public int Port;
    }

    /// <summary>
    /// A panel of a parking lot with the lot's free places, and the table of them
    /// </summary>
    public class ParkingLotsPanels
    {
        private DataLayer _dataLayer;

        public string IdParkingLots;
        public string IdDevices;
        public int FreePlaces;
        public Panels DisplayPanel;

        public ParkingLotsPanels(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public ParkingLotsPanelsCollection GetAllParkingLotsPanelsColl()
        {
            ParkingLotsPanelsCollection coll = new ParkingLotsPanelsCollection();
            DataTable dt = _dataLayer.Query("SELECT l.idParkingLots, l.idDevices, l.capacity - l.occupied AS freePlaces, p.idPanels, p.ipAdress, p.port FROM parkingLots l " +
                "JOIN parkingLotsPanels lp ON lp.idParkingLots = l.idParkingLots JOIN panels p ON p.idPanels = lp.idPanels");

            foreach (DataRow row in dt.Rows)
            {
                ParkingLotsPanels item = new ParkingLotsPanels(_dataLayer);
                item.IdParkingLots = row["idParkingLots"].ToString();
                item.IdDevices = row["idDevices"].ToString();
                item.FreePlaces = System.Convert.ToInt32(row["freePlaces"]);
                item.DisplayPanel = new Panels();
                item.DisplayPanel.IdPanels = row["idPanels"].ToString();
                item.DisplayPanel.IpAdress = row["ipAdress"].ToString();
                item.DisplayPanel.Port = System.Convert.ToInt32(row["port"]);
                coll.Add(item);
            }
            return coll;
        }
    }
}
