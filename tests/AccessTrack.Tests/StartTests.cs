using System;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ConnectsEnabledDevices_SkipsDisabled_LogsUnreachable()
        {
            Site site = new Site();
            PlayedDevice door = site.Add("door", "127.0.0.2", "InbioPro");
            PlayedDevice eccu = site.Add("eccu", "127.0.0.3", "ControladoraECCU");
            site.Add("disabled", "127.0.0.4", "InbioPro");
            // Disabled after adding, so Start must leave it out of DeviceList.
            site.Db.Execute("UPDATE devices SET enable = 0 WHERE idDevices = 'disabled'");
            // Inserted straight into the table with no played device behind it, so it is listed
            // but never communicates.
            site.Db.Execute("INSERT INTO devices (idDevices, name, ip, port) VALUES ('closed', 'closed', '127.0.0.5', 9)");

            DeviceManager manager = site.Start();

            Assert.Equal(new[] { "closed", "door", "eccu" }, manager.DeviceList.Keys.Cast<string>().OrderBy(k => k));
            // Start returns before devices answer, so poll until door has communicated.
            Assert.True(site.WaitFor("SELECT * FROM devices WHERE idDevices = 'door' AND lastCommunication IS NOT NULL"));
            DataTable communicated = site.Db.Query("SELECT idDevices FROM devices WHERE lastCommunication IS NOT NULL ORDER BY idDevices");
            Assert.Equal(new[] { "door", "eccu" }, communicated.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            Assert.True(SpinWait.SpinUntil(() => door.Clock != null, 5000));
            Assert.StartsWith("SetDeviceTime " + DateTime.Now.ToString("yyyy-MM-dd"), door.Clock);
        }
    }
}
