/*
 * Tests the scan module in-process. A scan of an address range runs in the background and reports
 * progress through GetScanStatus and GetScanList. It leaves unapproved printers in GetScanResult
 * until they are approved. ScanAndWait starts a scan, waits for its history entry to get a
 * Finished time, then waits for the scanning flag to drop, so the next call sees a finished scan.
 * Code extracts the SymbCode carried by a ServerException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.NetworkScan;
using Xunit;
using static Tests.Agent.AgentFixture;

namespace Tests.Agent
{
    /// <summary>Scanning address ranges, approving what was found, scan history.</summary>
    [Collection("agent")]
    public class ScanTests
    {
        readonly string token = Login();
        readonly ScanModule scan = new ScanModule();

        static JArray Range(string from, string to) => JArray.FromObject(new[] { new { FromIP = from, ToIP = to } });

        /// <summary>
        /// A result without a devices array is read as an empty list.
        /// </summary>
        JArray Found() => (JArray)scan.GetScanResult(token)["devices"] ?? new JArray();

        void ScanAndWait(string from, string to)
        {
            scan.StartScan(token, Range(from, to));
            // The entry is matched by FromIP, so an earlier finished scan of another range does
            // not end the wait.
            WaitFor(() => scan.GetScanList(token)["scans"]?.Any(s => (string)s["FromIP"] == from && s["Finished"].Type != JTokenType.Null) == true, 90);
            WaitFor(() => !(bool)scan.GetScanStatus(token)["scanning"], 5);
        }

        static string Code(Action call) => (string)Assert.Throws<ServerException>(call).Json["SymbCode"];

        [Fact]
        public void ScanFindsUnapprovedPrintersInTheBackground()
        {
            EnsurePrinter2(token);
            // Two addresses that take the request and never answer: each costs a full probe's wait.
            using var silent6 = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.6"), 161));
            using var silent7 = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.7"), 161));
            var started = DateTime.Now;
            // Starting only launches the scan; it answers OK before any address is probed.
            Assert.Equal("OK", (string)scan.StartScan(token, Range("127.0.0.1", "127.0.0.7"))["SymbCode"]);
            WaitFor(() => (bool)scan.GetScanStatus(token)["scanning"], 5);
            // A second scan while one is running is refused with SCANNING_IN_PROGRESS.
            Assert.Equal("SCANNING_IN_PROGRESS", Code(() => scan.StartScan(token, Range("127.0.0.1", "127.0.0.1"))));
            WaitFor(() => !(bool)scan.GetScanStatus(token)["scanning"], 110);
            // Probed concurrently: about one probe's wait (two discoveries of 30 s), not one per address.
            Assert.InRange((DateTime.Now - started).TotalSeconds, 55, 100);

            // Exactly one unapproved device: the approved printer, the silent addresses and the
            // empty ones are all left out.
            var found = Found().Single();
            Assert.Equal("127.0.0.3", (string)found["IP"]);
            Assert.Equal(Serial3, (string)found["serial"]);
            Assert.Equal("ECOSYS M2040dn", (string)found["model"]);
            Assert.Equal("kyocera", (string)found["brand"]);
            // Its device id string has no semicolon after the last entry.
            Assert.Equal("Kyocera", (string)found["manufacturer"]);
            Assert.True((bool)found["connected"]);
            Assert.False((bool)found["approved"]);
            Assert.True((bool)Device(token, Serial2)["approved"]);
            // An empty range list is refused as INVALID_IP_ADDRESS.
            Assert.Equal("INVALID_IP_ADDRESS", Code(() => scan.StartScan(token, new JArray())));
        }

        [Fact]
        public void ApprovalStartsPollingAndCanBeWithdrawn()
        {
            ScanAndWait("127.0.0.3", "127.0.0.3");
            Assert.Contains(Found(), d => (string)d["serial"] == Serial3);
            Assert.Equal("OK", (string)scan.ApproveDevice(token, Serial3, true)["SymbCode"]);
            // Approval moves the printer from the scan result to the device list; withdrawing it
            // below moves it back.
            Assert.DoesNotContain(Found(), d => (string)d["serial"] == Serial3);
            Assert.True((bool)Device(token, Serial3)["approved"]);
            // Polled: eleven supplies, each in its row by index (10 and 11 after 9).
            WaitFor(() => Device(token, Serial3)["toners"] is JArray, 20);
            var names = Device(token, Serial3)["toners"].Select(t => (string)t["SuppliesDescription"]).ToArray();
            Assert.Equal(new[] { "black toner", "cyan toner", "magenta toner", "yellow toner", "black drum", "cyan drum",
                "magenta drum", "yellow drum", "waste toner box", "fuser", "transfer belt" }, names);

            Assert.Equal("OK", (string)scan.ApproveDevice(token, Serial3, false)["SymbCode"]);
            Assert.False((bool)Device(token, Serial3)["approved"]);
            Assert.Contains(Found(), d => (string)d["serial"] == Serial3);
            // Approving an unknown serial fails with INVALID_SERIAL.
            Assert.Equal("INVALID_SERIAL", Code(() => scan.ApproveDevice(token, "NO-SUCH-SERIAL", true)));
        }

        [Fact]
        public void ScanHistoryListsRangesAndIsCleared()
        {
            ScanAndWait("127.0.0.4", "127.0.0.5");
            // The newest scan is the last entry in the list.
            var item = scan.GetScanList(token)["scans"].Last();
            Assert.Equal("127.0.0.4", (string)item["FromIP"]);
            Assert.Equal("127.0.0.5", (string)item["ToIP"]);
            Assert.NotNull((DateTime?)item["Started"]);
            Assert.NotNull((DateTime?)item["Finished"]);
            Assert.Equal("OK", (string)scan.CleanScanList(token)["SymbCode"]);
            // After clearing, scans is JSON null, not an empty array.
            Assert.Equal(JTokenType.Null, scan.GetScanList(token)["scans"].Type);
        }
    }
}
