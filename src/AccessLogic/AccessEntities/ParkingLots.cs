/*
 * Tracks parking lot occupancy from two ground loops and feeds free-place counts to display
 * panels. IN_OUT_SensorsSequence turns loop on and off events into passages, and ParkingLotSensors
 * writes each passage to parkingLots.occupied. ParkingLotsPanels reads capacity minus occupied for
 * every lot-panel link. The sequencer holds its per-device state only in memory, so a restart
 * forgets a passage that is half done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace AccessLogic.AccessEntities
{
    public class Moviments
    {
        public enum MovDirectionType { IN, OUT, BOTH }
    }

    public class ParkingLotSensors
    {
        private DataLayer _dataLayer;

        public ParkingLotSensors(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
        }

        public void AddMoviment(string idDevices, Moviments.MovDirectionType direction)
        {
            // IN adds one and every other direction, BOTH included, subtracts one; MAX(0, ...)
            // keeps occupied from going below zero, so an exit from an empty lot leaves 0.
            _dataLayer.Execute("UPDATE parkingLots SET occupied = MAX(0, occupied + @1) WHERE idDevices = @0", idDevices, direction == Moviments.MovDirectionType.IN ? 1 : -1);
        }
    }

    /// <summary>
    /// Counts the cars passing two loops: input 1 the outer, 2 the inner.
    /// 1 then 2, then both clear, is a car in; 2 then 1 a car out.
    /// </summary>
    public class IN_OUT_SensorsSequence
    {
        private ParkingLotSensors _sensors;
        // idDevices - loops occupied now (input - true), and the order they were occupied in
        private Dictionary<string, Hashtable> _occupied = new Dictionary<string, Hashtable>();
        private Dictionary<string, string> _order = new Dictionary<string, string>();

        public IN_OUT_SensorsSequence(DataLayer dataLayer, Moviments.MovDirectionType direction, ParkingLotSensors sensors)
        {
            _sensors = sensors;
        }

        public bool Process(string idDevices, int input, int state)
        {
            // One lock covers all devices, since both dictionaries are shared between them.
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
                    // A loop that goes off and on again while the other still holds the car is not
                    // added twice: 1 on, 2 on, 2 off, 2 on, then both off still gives "12".
                    if (!_order[idDevices].Contains(input.ToString()))
                        _order[idDevices] += input;
                    return false;
                }

                _occupied[idDevices].Remove(input);
                if (_occupied[idDevices].Count > 0)
                    return false;

                string order = _order[idDevices];
                _order[idDevices] = "";

                // A single loop triggered and cleared, with an order of "1" or "2", counts
                // nothing.
                if (order.Length < 2)
                    return false;

                // Any order other than exactly "12" counts as out, so "21" is out; returning true
                // tells the caller that occupancy changed.
                _sensors.AddMoviment(idDevices, order == "12" ? Moviments.MovDirectionType.IN : Moviments.MovDirectionType.OUT);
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

    public class ParkingLotsPanels
    {
        private DataLayer _dataLayer;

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
            // The inner joins give one row per lot-panel link, so a lot with no panel is missing
            // and a lot with two panels gives two items; freePlaces is worked out at query time.
            DataTable dt = _dataLayer.Query("SELECT l.idDevices, l.capacity - l.occupied AS freePlaces, p.idPanels, p.ipAdress, p.port FROM parkingLots l " +
                "JOIN parkingLotsPanels lp ON lp.idParkingLots = l.idParkingLots JOIN panels p ON p.idPanels = lp.idPanels");

            foreach (DataRow row in dt.Rows)
            {
                ParkingLotsPanels item = new ParkingLotsPanels(_dataLayer) { IdDevices = row["idDevices"].ToString() };
                item.FreePlaces = System.Convert.ToInt32(row["freePlaces"]);
                item.DisplayPanel = new Panels { IdPanels = row["idPanels"].ToString(), IpAdress = row["ipAdress"].ToString(), Port = System.Convert.ToInt32(row["port"]) };
                coll.Add(item);
            }
            return coll;
        }
    }
}
