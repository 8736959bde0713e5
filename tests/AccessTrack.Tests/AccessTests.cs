using AccessLogic.AccessDevices;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class AccessTests
    {
        // A reader whose gate is on relay 1; card 1234 is of a user inside his time zone, 5678 of one outside
        private static PlayedDevice Reader(Site site, string deviceType, string connectionType)
        {
            PlayedDevice reader = site.Add("reader", "127.0.0.2", deviceType, connectionType);
            site.Db.Execute("INSERT INTO gates (idDevices, relay) VALUES ('reader', 1)");
            site.Db.Execute("INSERT INTO users (idUsers, card, idTimeZones) VALUES ('u1', '1234', 'all'), ('u2', '5678', 'never')");
            return reader;
        }

        [Theory]
        [InlineData("InbioPro", null, "OnVerifyUser")]
        [InlineData("ControlCardKimaldi", "ControlCardKimaldi", "OnVerifyCardKimaldi")]
        [InlineData("YK241AH", null, "OnVerifyUserAnviz")]
        [InlineData("UHFWG26", null, "OnTagUHFReceived")]
        [InlineData("SupremaFace", "SupremaFace", "OnLogEvent")]
        [InlineData("VirdiExpc", null, "OnLogEvent")]
        public void Card_KnownOpensGate_UnknownOrOutsideTimeZoneDoesNot(string deviceType, string connectionType, string eventName)
        {
            Site site = new Site();
            PlayedDevice reader = Reader(site, deviceType, connectionType);
            site.Start();

            reader.Send(eventName + " 999");
            reader.Send(eventName + " 5678");
            Assert.True(site.WaitFor("SELECT * FROM moviments WHERE identifier = '5678' AND granted = 0"));
            Assert.Null(reader.Next(300));
            reader.Send(eventName + " 1234");
            Assert.Equal("OpenRelay 1", reader.Next());
            Assert.True(site.WaitFor("SELECT * FROM moviments WHERE identifier = '1234' AND granted = 1"));
        }

        [Fact]
        public void Adms_PushedCardOpensGateOnItsConnection()
        {
            Site site = new Site();
            site.Db.Execute("INSERT INTO devices (idDevices, name, ip, port, isAdms) VALUES ('zk', 'zk', '127.0.0.2', 47001, 1)");
            site.Db.Execute("INSERT INTO gates (idDevices, relay) VALUES ('zk', 4)");
            site.Db.Execute("INSERT INTO users (idUsers, card, idTimeZones) VALUES ('u1', '1234', 'all')");
            site.Start();

            PlayedDevice zk = new PlayedDevice("127.0.0.1", 47001);
            zk.Send("zk 1234");
            Assert.Equal("OpenRelay 4", zk.Next());
        }

        [Fact]
        public void Keyboard_CodeEndingInHashOpensGate()
        {
            Site site = new Site();
            PlayedDevice keyboard = Reader(site, "ControlKimaldiKeyb", "ControlCardKimaldiKeyb");
            site.Start();

            foreach (string key in new[] { "9", "*", "1", "2", "3", "4", "#" })
                keyboard.Send("OnKimaldiKey " + key);
            Assert.Equal("OpenRelay 1", keyboard.Next());
        }

        [Fact]
        public void ExitButtonOpensItsRelay_DoorStatusIsKept()
        {
            Site site = new Site();
            PlayedDevice kimaldi = site.Add("kimaldi", "127.0.0.2", "ControlCardKimaldi", "ControlCardKimaldi");
            PlayedDevice door = site.Add("door", "127.0.0.3", "InbioPro");
            DeviceManager manager = site.Start();

            kimaldi.Send("OnKimaldiButtonClick 2");
            Assert.Equal("OpenRelay 2", kimaldi.Next());

            door.Send("OnDoorStatusChanged OPENING");
            Dictionary<string, Doors.DoorMovType> moviments = (Dictionary<string, Doors.DoorMovType>)typeof(DeviceManager)
                .GetField("_currentMovimentDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            Assert.True(SpinWait.SpinUntil(() => moviments["door"] == Doors.DoorMovType.OPENING, 5000));
        }
    }
}
