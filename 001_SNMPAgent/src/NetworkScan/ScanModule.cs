/*
 * HTTP endpoints of the scan module. They start a device scan over IP ranges, report whether it is
 * running, list and approve the devices found, and read or clear the stored scan history. Each
 * method first passes the token to SessionCache.GetValidSession. Starting a scan clears
 * non-approved devices and hands the ranges to Scanner on a background task, so the call returns
 * at once. Clients then poll getScanStatus and read getScanResult.
 */
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.DeviceControl;
using SNMPAgent.NetworkScan;
using SNMPAgent.Auth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static AppServerBase.HttpServer.ClientMsg;

namespace SNMPAgent.NetworkScan
{
    [ServerModule("scan")]
    class ScanModule : HttpServerModule
    {
        [ServerMethod("startScan")]
        public JObject StartScan([JSONParam("token")] string token,
            [JSONArrayParam("ip_list")] JArray jIpList)
        {
            SessionCache.GetValidSession(token);
            // Only one scan may run at a time. A start request while Scanner reports progress is
            // rejected with SCANNING_IN_PROGRESS.
            if (Scanner.IsScanInProgress)
            {
                throw new ServerException(GetErrorMsgJson("Сканирование устройств уже запущено", "SCANNING_IN_PROGRESS"));
            }



            // A missing or empty ip_list is rejected before any device state is touched.
            if (jIpList == null || jIpList.Children().Count() == 0)
            {
                throw new ServerException(GetErrorMsgJson("Список IP пуст", "INVALID_IP_ADDRESS"));
            }


            // Each array entry is mapped onto a ScanItem by its FromIP and ToIP property names.
            var ips = jIpList.ToObject<List<ScanItem>>();

            // Devices left unapproved by an earlier scan are removed before the new scan begins.
            DevicesModel.ClearNonApprovedDevices();
            // The task is not awaited: the scan runs on the thread pool while this method replies
            // OK straight away, and a failure inside it never reaches this caller.
            Task.Run(()=> Scanner.StartScan(ips));
            

            return GetOKMessage();
        }

        [ServerMethod("getScanStatus")]
        public JObject GetScanStatus([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);

            var ret = GetOKMessage();
            ret.Add(new JProperty("scanning", Scanner.IsScanInProgress));

            return ret;
        }

        [ServerMethod("getScanResult")]
        public JObject GetScanResult([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);

            // SymbCode OK is added to the unapproved-device JSON itself, instead of building a
            // fresh OK message.
            var ret = DevicesModel.GetUnapprovedDevices();

            ret.Add(new JProperty("SymbCode", "OK"));

            return ret;
        }


        [ServerMethod("setDeviceApproval")]
        public JObject ApproveDevice([JSONParam("token")] string token,
            [JSONParam("serial")] string serial,
            [JSONParam("approval")] bool approval)
        {
            SessionCache.GetValidSession(token);

            // A false result from SetDeviceApproval is reported to the client as an unknown
            // serial.
            if (DevicesModel.SetDeviceApproval(serial, approval))
            {
                return GetOKMessage();
            }
            else
            {
                throw new ServerException(GetErrorMsgJson("Серийный номер не найден", "INVALID_SERIAL"));

            }
        }

        [ServerMethod("getScansHistory")]
        public JObject GetScanList([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);

            var ret = GetOKMessage();

            DBScan db = new DBScan();
            // With no history GetScanItemsList returns null, so scans is sent as null rather than
            // an empty array.
            var jList = db.GetScanItemsList()?.GetJSONObjectArray<ScanItem>();
            ret.Add(new JProperty("scans", jList));
            return ret;
        }
        [ServerMethod("clearScanHistory")]
        public JObject CleanScanList([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);

            DBScan db = new DBScan();
            if (db.CleanScanHistory())
            {
                return GetOKMessage();
            }
            else
            {

                throw new ServerException(GetErrorMsgJson("Ошибка при очистке истории сканирования",
                    "CLEAR_SCAN_LIST_ERROR"));
            }
        }



    }
}
