/*
 * Sends the device JSON to the application server on a repeating timer or on demand, and logs each
 * attempt in the local upload history. The constructor starts an auto-resetting timer whose
 * Elapsed handler builds the payload from DevicesModel and calls UploadData. UploadData adds a
 * history record, posts the body asynchronously, and later sets that record's status from the
 * response.
 */
using System;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;
using SNMPAgent.Utils;
using RestSharp;
using AppServerBase;
using AppServerBase.Utils;
using Microsoft.Extensions.Configuration;

namespace SNMPAgent.DeviceControl
{
    class DeviceDataUpload
    {
        /// <summary>
        /// Stays null when the constructor gets a non-positive interval, so UploadEnabled then
        /// reads false and ignores writes.
        /// </summary>
        private Timer UploadTimer;

        public bool UploadEnabled
        {
            get
            {
                if (UploadTimer == null)
                    return false;

                return UploadTimer.Enabled;
            }
            private set
            {
                if (UploadTimer == null)
                    return;

                UploadTimer.Enabled = value;
            }
        }

        public DeviceDataUpload(float hours)
        {
            if (hours <= 0)
                return;

            // Converts hours to milliseconds: 0.5 gives 0.5 * 3600 * 1000 = 1,800,000 ms.
            UploadTimer = new Timer(hours * 3600 * 1000);
            UploadTimer.Elapsed += UploadTimer_Elapsed;
            UploadTimer.AutoReset = true;
            UploadTimer.Enabled = true;
        }

        private void UploadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips the upload when there is no device object or it has no properties.
            if (DevicesModel.GetDevices() != null && DevicesModel.GetDevices().Count > 0)
                UploadData(DevicesModel.GetUploadJson().ToString());
        }

        public void UploadData(string body)
        {
            Console.WriteLine("Data sent!");
            DBGeneral gen = new DBGeneral();
            // The record is created before sending so that the response callback can update it by
            // this id.
            int id = gen.AddRecord();
            var client = new RestClient(ServerConfig.ConfData.AppServerDomain);
            var req = new RestRequest("/braritia/uploadData", Method.POST);
            // Ten minutes, in milliseconds.
            req.Timeout = 600000;
            req.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);

            client.ExecuteAsync(req, (RestSharp.IRestResponse response) =>
            {
                string message = "";
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Console.WriteLine("Upload Reponse\n\n," + response.Content);
                    message = response.ErrorMessage + "|" + response.Content;
                    gen.SetUploadStatus(id, "upload_failed", message);
                    return;
                }
                else
                    gen.SetUploadStatus(id, "success", "");
            });
        }
    }
}
