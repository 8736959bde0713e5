using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class PlateAndCountTests
    {
        [Fact]
        public void Plate_KnownOpensGate_NoPlateAndUnknownDoNot()
        {
            Site site = new Site();
            PlayedDevice camera = site.Add("cam", "127.0.0.2", "Dahua");
            PlayedDevice inbio = site.Add("inbio", "127.0.0.3", "InbioPlate");
            site.Db.Execute("INSERT INTO gates (idDevices, relay) VALUES ('cam', 2), ('inbio', 3)");
            site.Db.Execute("INSERT INTO users (idUsers, plate) VALUES ('u1', 'ABC 123')");
            site.Start();

            camera.Send("OnLprPlateReceived NO PLATE x.jpg");
            camera.Send("OnLprPlateReceived XYZ999 y.jpg");
            Assert.True(site.WaitFor("SELECT * FROM moviments WHERE identifier = 'XYZ999' AND fileName = 'y.jpg' AND granted = 0"));
            camera.Send("OnLprPlateReceived ABC 123 z.jpg");
            Assert.Equal("OpenRelay 2", camera.Next());
            Assert.True(site.WaitFor("SELECT * FROM moviments WHERE identifier = 'ABC 123' AND fileName = 'z.jpg' AND granted = 1"));
            Assert.Empty(site.Db.Query("SELECT * FROM moviments WHERE identifier = 'NO PLATE'").Rows);

            inbio.Send("OnInbioEventTrigger ABC 123");
            Assert.Equal("OpenRelay 3", inbio.Next());
        }

        private PlayedDevice counter, relay, panel;

        // A counter in a zone of capacity 2 with an LED panel; the zone's relay is on another device
        private Site Zone(string idTimeZones, int inverse, int ignoreAutomaticClose)
        {
            Site site = new Site();
            counter = site.Add("counter", "127.0.0.2", "DahuaAccess", null, "784a4bb1-4c4b-43e6-8207-e575c8643e58");
            relay = site.Add("relay", "127.0.0.3", "InbioPro");
            panel = site.Add("panel", "127.0.0.4", "", null, "784a4bb1-4c4b-43e6-8207-e575c8643e55");
            site.Db.Execute("INSERT INTO accessZones (idAccessZones, maxCapacity, idTimeZones, idDevicesRelayControl, relayNumber, inverse, ignoreAutomaticClose) " +
                "VALUES ('z1', 2, @0, 'relay', 1, @1, @2)", idTimeZones, inverse, ignoreAutomaticClose);
            site.Db.Execute("INSERT INTO accessZonesDevices VALUES ('z1', 'counter'), ('z1', 'panel')");
            site.Db.Execute("INSERT INTO devicesLedPanelMessages VALUES ('panel', 'FULL', 1), ('panel', 'WELCOME', 0)");
            site.Start();
            return site;
        }

        [Fact]
        public void CountPeople_FullZoneClosesRelayAndShowsFull_RoomAgainReopens()
        {
            Site site = Zone("all", 0, 0);
            counter.Send("OnCountPeopleReceived 2 0");
            Assert.Equal("CloseRelay 1", relay.Next());
            Assert.Equal("SendMessage FULL 0002", panel.Next());
            counter.Send("OnCountPeopleReceived 3 0");
            Assert.Equal("SendMessage FULL 0003", panel.Next());
            counter.Send("OnCountPeopleReceived 3 2");
            Assert.Equal("OpenRelay 1", relay.Next());
            Assert.Equal("SendMessage WELCOME 0001", panel.Next());
            Assert.True(site.WaitFor("SELECT * FROM accessZonesCapacityLog WHERE closeEvent = 0 AND registerNumber = 1"));
            Assert.True(site.WaitFor("SELECT * FROM countPeople WHERE type = 1"));
        }

        [Theory]
        [InlineData("never", false, 0, 0, null)]
        [InlineData("all", true, 0, 0, null)]
        [InlineData("all", false, 1, 0, "OpenRelay 1")]
        [InlineData("all", false, 0, 1, null)]
        public void CountPeople_ZoneRules(string idTimeZones, bool holiday, int inverse, int ignoreAutomaticClose, string expected)
        {
            Site site = Zone(idTimeZones, inverse, ignoreAutomaticClose);
            if (holiday)
                site.Db.Execute("INSERT INTO holidays VALUES (date('now', 'localtime'))");

            counter.Send("OnCountPeopleReceived 2 0");
            Assert.Equal(expected, relay.Next(1500));
        }

        [Fact]
        public void GetNumberOfEntriesExits_NeverBelowZero()
        {
            Site site = new Site();
            DeviceManager manager = site.Start();
            System.Data.DataTable lastHour = site.Db.Query("SELECT 5 AS entryValue");

            Assert.Equal(3, manager.GetNumberOfEntriesExits(lastHour, 8, "entryValue"));
            Assert.Equal(0, manager.GetNumberOfEntriesExits(lastHour, 2, "entryValue"));
        }
    }
}
