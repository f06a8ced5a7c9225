using AppServerBase.HttpServer;
using SNMPAgent.DeviceControl;
using SNMPAgent.SNMP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace SNMPAgent.NetworkScan
{
    /// <summary>
    /// Finds printers in IP ranges and adds printers by address.
    /// </summary>
    public static class Scanner
    {
        public static bool IsScanInProgress { get; private set; }

        /// <summary>
        /// Each range is recorded in the scan history, its addresses are probed concurrently, new
        /// printers join the device set unapproved, and the range is marked finished.
        /// </summary>
        public static void StartScan(List<ScanItem> items)
        {
            IsScanInProgress = true;
            try
            {
                DBScan db = new DBScan();
                foreach (ScanItem item in items)
                {
                    db.AddScanItem(item.FromIP, item.ToIP);
                    Task.WaitAll(GetAddresses(item.FromIP, item.ToIP).Select(ip => Task.Run(() => ProbeAddress(ip))).ToArray());
                    db.SetScanItemFinished(item.FromIP, item.ToIP);
                }
            }
            finally
            {
                IsScanInProgress = false;
            }
        }

        public static void AddDevice(string ip, string community, int protocol, string login, string password)
        {
            SNMPDevice device = FindPrinter(ip, community).Result;
            if (device == null)
                throw new ServerException(ClientMsg.GetErrorMsgJson("Принтер по адресу " + ip + " не найден", "DEVICE_NOT_FOUND"));
            DevicesModel.AddDevice(device);
        }

        private static async Task ProbeAddress(string ip)
        {
            SNMPDevice device = await FindPrinter(ip, "public");
            if (device != null)
                DevicesModel.AddFoundDevice(device);
        }

        /// <summary>
        /// The printer at this address with its data read, or null when nothing answers as a printer.
        /// </summary>
        private static async Task<SNMPDevice> FindPrinter(string ip, string community)
        {
            SNMPDevice device = string.IsNullOrEmpty(community) ? new SNMPDevice(ip) : new SNMPDevice(ip, community);
            if (!await device.TestDevice() || !device.IsPrinter())
                return null;
            device.GetDeviceData();
            return device.Serial == null ? null : device;
        }

        private static IEnumerable<string> GetAddresses(string fromIP, string toIP)
        {
            uint from = ToNumber(fromIP), to = ToNumber(toIP);
            for (uint n = from; n <= to && n >= from; n++)
                yield return new IPAddress(BitConverter.GetBytes(n).Reverse().ToArray()).ToString();
        }

        private static uint ToNumber(string ip)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes().Reverse().ToArray(), 0);
        }
    }
}
