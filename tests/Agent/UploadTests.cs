/*
 * Tests the body the agent builds for the central server and the upload history. A CentralServer
 * process started on port 8082 writes each body it receives into a temporary folder. The first
 * test checks the signature and contents of GetDeviceInfo, and uses Restart on an empty database
 * to cover the case with no devices. The second test uploads with the server running, then
 * stopped, and finally checks that a restarted copy uploads on its own timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SNMPAgent.DeviceControl;
using Xunit;
using static Tests.Agent.AgentFixture;

namespace Tests.Agent
{
    /// <summary>The signed upload body, uploads to the central-server stand-in and their history.</summary>
    [Collection("agent")]
    public class UploadTests
    {
        readonly string token = Login();
        readonly DeviceModule devices = new DeviceModule();

        [Fact]
        public void UploadBodyIsSignedAndHoldsApprovedDevices()
        {
            EnsurePrinter2(token);
            var body = devices.GetDeviceInfo(token);
            Assert.Equal("OK", (string)body["SymbCode"]);
            var approved = devices.GetDeviceList(token)["devices"].Where(d => (bool)d["approved"]).Select(d => (string)d["serial"]);
            Assert.Equal(approved.OrderBy(s => s), body["devices"].Select(d => (string)d["serial"]).OrderBy(s => s));
            // sign is the lowercase hex SHA-256 of the key followed by the devices array as
            // Newtonsoft writes it, with carriage returns removed so line endings do not change
            // the result.
            var signed = (string)body["key"] + body["devices"].ToString().Replace("\r", "");
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signed))).ToLowerInvariant(), (string)body["sign"]);
            // Each call draws a new key, so two bodies in a row differ in key and sign.
            Assert.NotEqual((string)body["key"], (string)devices.GetDeviceInfo(token)["key"]);
            Assert.NotEmpty(body["ip"]);
            Assert.Equal(JTokenType.Date, body["date"].Type);
            // statistics stays absent until the agent has written its first statistics, which can
            // take up to 90 s.
            WaitFor(() => devices.GetDeviceInfo(token)["statistics"] is JArray, 90);
            var toners = devices.GetDeviceInfo(token)["statistics"].First(s => (string)s["serial"] == Serial2)["params"]
                .First(p => (string)p["name"] == "toners")["values_stat"];
            // Every entry in the toner statistics has "toner" in its description.
            Assert.All(toners, v => Assert.Contains("toner", (string)v["description"]));

            // A service with no devices yet gives an empty, signed list.
            File.Delete(Path.Combine(Dir, "empty.db"));
            // empty.db was just deleted, so the copy on 8088 starts with no devices at all; its
            // login uses the same cfg/ password.
            var empty = Call(Restart(8088, "empty.db"), "SNMPAgent.DeviceControl.DeviceModule", "GetDeviceInfo", Login(8088));
            Assert.Empty(empty["devices"]);
            Assert.NotNull(empty["sign"]);
        }

        [Fact]
        public void UploadsAreSentAndRecorded()
        {
            JArray History() => (JArray)devices.UploadDeviceHistory(token)["history_items"];
            // The history must still be empty here, so no other test in the collection may upload
            // before this one.
            Assert.Empty(History());
            EnsurePrinter2(token);
            var folder = TestPaths.NewTempDir();
            var central = TestPaths.StartDotnet(Path.Combine(TestPaths.BuildOf("stubs/CentralServer"), "CentralServer.dll"), folder, "8082", folder);
            try
            {
                // Gives the central server 1.5 s to start listening on port 8082.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal("OK", (string)devices.UploadDeviceInfo(token)["SymbCode"]);
                // The upload runs asynchronously; OK only means it was started, so its result is
                // read from the history.
                WaitFor(() => (string)History().FirstOrDefault()?["Status"] == "success", 30);
                var stored = JObject.Parse(File.ReadAllText(Directory.GetFiles(folder).Single()));
                Assert.Contains(stored["devices"], d => (string)d["serial"] == Serial2);
                Assert.NotNull(stored["sign"]);

                // What the next body reports was recorded after that upload.
                var since = (DateTime)History().First()["Date"];
                var statistics = devices.GetDeviceInfo(token)["statistics"] as JArray ?? new JArray();
                // Every statistics value in the next body was created at or after the last
                // upload's time.
                Assert.All(statistics.SelectMany(s => s["params"]).SelectMany(p => p["values_stat"]),
                    v => Assert.True(DateTime.Parse((string)v["created"]) >= since));
            }
            finally
            {
                central.Kill();
                central.WaitForExit();
            }
            // With the server gone, this upload fails; the newest entry comes first and the
            // history now holds two entries.
            devices.UploadDeviceInfo(token);
            WaitFor(() => (string)History().First()["Status"] == "upload_failed", 30);
            Assert.Equal(2, History().Count);

            // A short upload period in cfg/config.json: a restarted service also uploads on its timer.
            var configPath = Path.Combine(Dir, "cfg/config.json");
            var config = File.ReadAllText(configPath);
            File.WriteAllText(configPath, JObject.Parse(config).With("UploadHours", 0.01).ToString());
            try
            {
                // Restart's own finally restores the file as it found it, with 0.01 still in it,
                // so the finally below restores the original.
                Restart(8086);
            }
            finally
            {
                File.WriteAllText(configPath, config);
            }
            // 0.01 hours is 36 s, so within 60 s the restarted copy's timer adds at least a third
            // entry.
            WaitFor(() => History().Count > 2, 60);
        }
    }
}
