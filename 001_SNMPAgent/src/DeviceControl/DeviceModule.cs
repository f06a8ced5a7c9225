/*
 * Exposes the device HTTP module, which lists devices, reads and triggers the upload payload,
 * reads upload history and replacements, adds devices through the network scanner, and edits a
 * device's location or group. Every method first passes the token to SessionCache.GetValidSession
 * and then hands the work to DevicesModel, DBGeneral, DeviceEntityModel or Scanner. It returns a
 * JObject built from ClientMsg.GetOKMessage or from the model's own JSON.
 */
using System.Collections.Generic;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;
using SNMPAgent.NetworkScan;
using Newtonsoft.Json;
using SNMPAgent.Utils;
using AppServerBase.Utils;
using System.Linq;
using Microsoft.Extensions.Configuration;
using AppServerBase;

namespace SNMPAgent.DeviceControl
{
    [ServerModule("device")]
    public class DeviceModule : HttpServerModule
    {
        [ServerMethod("deviceList")]
        public JObject GetDeviceList(
        [JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            JObject response = DevicesModel.GetDevices();
            // Adds SymbCode OK directly onto the object DevicesModel returned.
            response.Add(new JProperty("SymbCode", "OK"));

            return response;
        }

        [ServerMethod("uploadDeviceInfo")]
        public JObject UploadDeviceInfo([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            DevicesModel.UploadData();

            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("getDeviceUploadHistory")]
        public JObject UploadDeviceHistory([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            DBGeneral db = new DBGeneral();
            JObject response = ClientMsg.GetOKMessage();

            DataTableEx table = db.GetUploadHistory();

            // A null table from GetUploadHistory becomes a ServerException with code
            // UPLOAD_HISTORY_ERROR instead of an empty list.
            if (table == null)
                throw new ServerException(ClientMsg.GetErrorMsgJson("Не удалось получить историю выгрузок", "UPLOAD_HISTORY_ERROR"));

            JArray jarr = table.GetJSONObjectArray<UploadHistory>();

            response.Add(new JProperty("history_items", jarr));
            return response;
        }

        [ServerMethod("getDeviceInfo")]
        public JObject GetDeviceInfo([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            // Returns the same payload the timer uploads, without an added OK code.
            return DevicesModel.GetUploadJson();
        }

        [ServerMethod("getReplacementList")]
        public JObject GetDeviceReplacements([JSONParam("token")] string token, [JSONParam("serial")] string serial)
        {
            SessionCache.GetValidSession(token);
            JObject response = ClientMsg.GetOKMessage();
            List<Replacement> rpls;

            using (DeviceEntityModel model = new DeviceEntityModel())
                rpls = model.Replacements.Where(vl => vl.Serial == serial).ToList();

            // Each Replacement serializes as name, date and slot only.
            response.Add(new JProperty("replacements", JArray.FromObject(rpls)));
            return response;
        }

        [ServerMethod("addDevice")]
        public JObject AddDevice([JSONParam("token")] string token,
            [JSONParam("protocol")] int protocol,
            [JSONParam("ip")] string ip,
            [JSONParam("login")] string login,
            [JSONParam("password")] string password,
            [JSONParam("connection_string")] string connectionString)
        {
            SessionCache.GetValidSession(token);
            // Credentials and the connection string go to Scanner unchanged; this method adds no
            // checks of its own.
            Scanner.AddDevice(ip, connectionString, protocol, login, password);

            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("editDevice")]
        public JObject EditDevice([JSONParam("token")] string token,
            [JSONParam("serial")] string serial,
            [JSONParam("location"), NotRequired] string location,
            [JSONParam("group"), NotRequired] string group)
        {
            SessionCache.GetValidSession(token);

            // Location and group are optional, so either may arrive null; a false result from
            // EditDevice becomes a ServerException with code ERROR.
            if (!DevicesModel.EditDevice(serial, location, group))
                throw new ServerException(ClientMsg.GetErrorMsgJson("Не получилось отредактировать устройство.", "ERROR"));

            return ClientMsg.GetOKMessage();
        }
    }
}
