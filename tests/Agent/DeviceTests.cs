using System;
using System.IO;
using System.Linq;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using Xunit;
using static Tests.Agent.AgentFixture;

namespace Tests.Agent
{
    /// <summary>Settings, adding printers, polling, device list, edits and toner replacements.</summary>
    [Collection("agent")]
    public class DeviceTests
    {
        /// <summary>
        /// ErrorState is hrPrinterDetectedErrorState from the Host Resources MIB, written as a hex
        /// byte string with type s. Counter is prtMarkerLifeCount from the Printer MIB, which the
        /// agent reports as printed_count.
        /// </summary>
        const string ErrorState = "1.3.6.1.2.1.25.3.5.1.2.1", Counter = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test logs in and gets its own token.
        /// </summary>
        readonly string token = Login();
        readonly DeviceModule devices = new DeviceModule();

        [Fact]
        public void GlobalSettingsAreReadAndWritten()
        {
            var config = new ConfigModule();
            var global = config.GetGlobalSettings(token);
            Assert.Equal(8081, (int)global["WebAppPort"]);
            // "usual" is also the group that Period writes log settings for further down.
            Assert.Equal("usual", (string)global["SystemConfigs"][0]);
            try
            {
                // The port stays 8081 so the running agent and the other tests are unaffected; 2.5
                // checks that a fractional UploadHours is written as a number.
                Assert.Equal("OK", (string)config.SetGlobalSettings(token, "http://127.0.0.1:9999", 8081, 2.5f)["SymbCode"]);
                var written = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cfg/config.json")));
                Assert.Equal("http://127.0.0.1:9999", (string)written["AppServerDomain"]);
                Assert.Equal(2.5, (double)written["UploadHours"]);
                Assert.Equal("http://127.0.0.1:9999", (string)config.GetGlobalSettings(token)["AppServerDomain"]);
            }
            finally
            {
                // Restores the domain and upload period read before the change.
                config.SetGlobalSettings(token, (string)global["AppServerDomain"], 8081, (float)global["UploadHours"]);
            }
        }

        [Fact]
        public void DeviceSettingsReachFilesAndRunningDevices()
        {
            var config = new ConfigModule();
            var prms = (JArray)config.GetDeviceSettings(token)["params"];
            Assert.DoesNotContain(prms, p => (string)p["name"] == "serial");
            // A null settings array must throw exactly Exception; Assert.Throws does not accept a
            // subclass such as ServerException.
            Assert.Throws<Exception>(() => config.SetDeviceSettings(token, null));

            EnsurePrinter2(token);
            // Builds a params array for printed_count alone, with one log setting for the group
            // "usual" and a period in seconds.
            JArray Period(double seconds) => JArray.FromObject(new[] { new { name = "printed_count", log_settings = new[] {
                new { group = "usual", log_period = seconds, log_units = "seconds" } } } });
            try
            {
                // A long period: a new counter value is not polled.
                Assert.Equal("OK", (string)config.SetDeviceSettings(token, Period(3600))["SymbCode"]);
                var written = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cfg/default.json")));
                Assert.Equal(3600, (double)written["param_list"].First(p => (string)p["name"] == "printed_count")["log_settings"][0]["log_period"]);
                SnmpSet("127.0.0.2", Counter, "i", "16100");
                // Twelve seconds pass with no change in printed_count, which shows the 3600 s
                // period reached the running device and not only default.json.
                System.Threading.Thread.Sleep(12000);
                Assert.NotEqual("16100", (string)Device(token, Serial2)["printed_count"]);
                // Half a second: the next change is polled at once.
                config.SetDeviceSettings(token, Period(0.5));
                // Allows 50 s for the first poll after the switch; after that, the 3 s limit below
                // holds only if polling really runs every half second.
                WaitFor(() => (string)Device(token, Serial2)["printed_count"] == "16100", 50);
                SnmpSet("127.0.0.2", Counter, "i", "16200");
                WaitFor(() => (string)Device(token, Serial2)["printed_count"] == "16200", 3);
            }
            finally
            {
                // Leaves a 10 s period for printed_count in default.json for the later tests.
                config.SetDeviceSettings(token, Period(10));
            }
        }

        [Fact]
        public void AddDeviceByAddressAddsItOnce()
        {
            var device = EnsurePrinter2(token);
            Assert.Equal("127.0.0.2", (string)device["IP"]);
            Assert.Equal("LaserJet Pro M404dn", (string)device["model"]);
            Assert.Equal("hp", (string)device["brand"]);
            Assert.Equal("Hewlett-Packard", (string)device["manufacturer"]);
            Assert.True((bool)device["approved"]);
            var count = devices.GetDeviceList(token)["devices"].Count();
            // A second add of the same address is accepted, but the count check below shows it
            // creates no new entry.
            devices.AddDevice(token, 1, "127.0.0.2", "", "", "public");
            Assert.Throws<ServerException>(() => devices.AddDevice(token, 1, "127.0.0.9", "", "", "public"));
            Assert.Equal(count, devices.GetDeviceList(token)["devices"].Count());
        }

        [Fact]
        public void DeviceListShowsPolledValuesTonersAndErrors()
        {
            var device = EnsurePrinter2(token);
            Assert.Equal("Office 101", (string)device["location"]);
            Assert.True((bool)device["connected"]);
            Assert.Equal("running", (string)device["device_status"]);
            Assert.Equal("idle", (string)device["printer_status"]);
            var count = int.Parse((string)device["printed_count"]);
            // printed_today is the current counter minus the reading AgentFixture stored for a day
            // ago; for example, a counter of 16100 gives 1100.
            Assert.Equal(count - 15000, (int)device["printed_today"]);
            var yellow = device["toners"].First(t => (string)t["SuppliesDescription"] == "yellow toner");
            Assert.Equal("toner", (string)yellow["SuppliesType"]);
            Assert.Equal("yellow", (string)yellow["ColorantValue"]);
            // For the yellow toner the percent is half the level; for example, a level of 80 gives
            // 40.
            Assert.Equal(double.Parse((string)yellow["SupplyLevel"]) / 2, double.Parse((string)yellow["SuppliesPercentValue"]));
            // Low toner raises the warning without raising the error.
            Assert.True((bool)device["toner_warning"]);
            Assert.False((bool)device["toner_error"]);

            try
            {
                // The error state is a bit string in hex: 40 is noPaper alone, C0 adds 80
                // (lowPaper), and 10 is noToner alone, as the Host Resources MIB numbers these
                // bits.
                SnmpSet("127.0.0.2", ErrorState, "s", "40");
                // The limit is 70 s because the change is only seen on the agent's next poll.
                WaitFor(() => (bool)Device(token, Serial2)["device_errors"]["noPaper"], 70);
                Assert.False((bool)Device(token, Serial2)["device_errors"]["lowPaper"]);
                SnmpSet("127.0.0.2", ErrorState, "s", "C0");
                WaitFor(() => (bool)Device(token, Serial2)["device_errors"]["lowPaper"], 30);
                Assert.True((bool)Device(token, Serial2)["device_error"]);
                // No toner alone is an error too.
                SnmpSet("127.0.0.2", ErrorState, "s", "10");
                WaitFor(() => (bool)Device(token, Serial2)["device_errors"]["noToner"], 30);
                Assert.False((bool)Device(token, Serial2)["device_errors"]["noPaper"]);
                Assert.True((bool)Device(token, Serial2)["device_error"]);
            }
            finally
            {
                // 00 clears every error bit, so later tests see the printer without errors.
                SnmpSet("127.0.0.2", ErrorState, "s", "00");
            }
        }

        [Fact]
        public void EditDeviceKeepsLocationAndGroupAfterRestart()
        {
            EnsurePrinter2(token);
            Assert.Equal("OK", (string)devices.EditDevice(token, Serial2, "Floor 3", "office")["SymbCode"]);
            Assert.Equal("Floor 3", (string)Device(token, Serial2)["location"]);
            // An unknown serial throws ServerException, so nothing is stored for it.
            Assert.Throws<ServerException>(() => devices.EditDevice(token, "NO-SUCH-SERIAL", "x", null));
            // The copy on 8084 is queried through reflection with Call, so location and group can
            // only come from the shared database.
            var restarted = Restart(8084);
            var list = Call(restarted, "SNMPAgent.DeviceControl.DeviceModule", "GetDeviceList", token);
            var device = list["devices"].First(d => (string)d["serial"] == Serial2);
            Assert.Equal("Floor 3", (string)device["location"]);
            Assert.Equal("office", (string)device["group"]);
        }

        [Fact]
        public void RisingTonerLevelIsAReplacement()
        {
            var device = EnsurePrinter2(token);
            WaitFor(() => Device(token, Serial2)["toners"] != null, 20);
            // Sets the first supply's level to 199, above what was reported before; the agent
            // records that rise as a replacement of slot 0, the black toner.
            SnmpSet("127.0.0.2", "1.3.6.1.2.1.43.11.1.1.9.1.1", "i", "199");
            WaitFor(() => devices.GetDeviceReplacements(token, Serial2)["replacements"].Any(), 70);
            var replacement = devices.GetDeviceReplacements(token, Serial2)["replacements"].First();
            Assert.Equal("black toner", (string)replacement["name"]);
            Assert.Equal(0, (int)replacement["slot"]);
            // The replacement is dated today in UTC.
            Assert.Equal(DateTime.UtcNow.Date, ((DateTime)replacement["date"]).Date);
        }
    
        [Fact]
        public void CachedValuesAndStatisticsReachTheDatabaseAndARestart()
        {
            EnsurePrinter2(token);
            var db = new SNMPAgent.SQLiteAPI();
            // Reads the printed_count cached in the values table, or null before the first write.
            string Stored() => db.Query("SELECT value FROM `values` WHERE serial = '" + Serial2 + "' AND prop_name = 'printed_count'")
                .Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).FirstOrDefault();
            // The value cache is written every two minutes, the statistics a minute earlier.
            WaitFor(() => Stored() != null, 200);
            // Toner statistics for the printer must be stored by the time the value cache has been
            // written.
            Assert.NotEmpty(db.Query("SELECT * FROM value_statistics WHERE serial = '" + Serial2 + "' AND prop_name = 'toners'").Rows);

            // A new counter on the printer: the restarted service shows the stored one until it polls.
            SnmpSet("127.0.0.2", Counter, "i", (int.Parse(Stored()) + 500).ToString());
            // The value stored now is what the restarted copy must show, not the counter SnmpSet
            // just raised by 500, because the copy shows its cache before its first poll.
            var stored = Stored();
            var restarted = Restart(8085);
            JToken Restarted() => Call(restarted, "SNMPAgent.DeviceControl.DeviceModule", "GetDeviceList", token)["devices"]
                .First(d => (string)d["serial"] == Serial2);
            // Five seconds is enough because the value comes from the database, not from a poll.
            WaitFor(() => Restarted()["printed_count"] != null, 5);
            Assert.Equal(stored, (string)Restarted()["printed_count"]);
            Assert.NotNull(Restarted()["toners"]);
        }
    }
}
