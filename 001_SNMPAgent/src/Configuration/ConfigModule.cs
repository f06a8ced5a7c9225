/*
 * Serves the "config" HTTP module, whose four methods read or change global server settings and
 * device parameter settings. Each method first passes the request token to
 * SessionCache.GetValidSession and ignores its result. Each then builds its reply on
 * ClientMsg.GetOKMessage. Global settings live in ServerConfig.ConfData, and device parameters go
 * through SNMPConfigControl.
 */
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;
using System;
using System.Collections.Generic;

namespace SNMPAgent.Configuration
{
    [ServerModule("config")]
    public class ConfigModule : HttpServerModule
    {
        [ServerMethod("getGlobal")]
        public JObject GetGlobalSettings([JSONParam("token")]string token)
        {
            SessionCache.GetValidSession(token);
            var ret = ClientMsg.GetOKMessage();

            ret.Add("AppServerDomain", ServerConfig.ConfData.AppServerDomain);
            ret.Add("WebAppPort", ServerConfig.ConfData.WebAppPort);
            ret.Add("UploadHours", ServerConfig.ConfData.UploadHours);
            // SystemGroups is added through a JProperty, whose constructor accepts any object as
            // content; setGlobal never changes it.
            ret.Add(new JProperty("SystemConfigs", ServerConfig.ConfData.SystemGroups));
            return ret;
        }

        [ServerMethod("setGlobal")]
        public JObject SetGlobalSettings([JSONParam("token")]string token, [JSONParam("AppServerDomain")]string AppServerDomain,
                                     [JSONParam("WebAppPort")]int WebAppPort,[JSONParam("UploadHours")]float UploadHours)
        {
            SessionCache.GetValidSession(token);
            ServerConfig.ConfData.AppServerDomain = AppServerDomain;
            ServerConfig.ConfData.WebAppPort = WebAppPort;
            ServerConfig.ConfData.UploadHours = UploadHours;
            // Called only after all three fields are assigned, so it sees the complete new set of
            // values.
            ServerConfig.WriteMainConf();
            return ClientMsg.GetOKMessage();
        }


        [ServerMethod("getDevice")]
        public JObject GetDeviceSettings([JSONParam("token")]string token)
        {
            SessionCache.GetValidSession(token);
            var ret = ClientMsg.GetOKMessage();
            // Only the non-system parameters of the configuration named "default" are returned.
            var par = SNMPConfigControl.GetNonSystemParamList("default");
            ret.Add("params", JArray.FromObject(par));
            return ret;
        }

        [ServerMethod("setDevice")]
        public JObject SetDeviceSettings([JSONParam("token")]string token, [NotRequired][JSONArrayParam("params")]JArray jParams)
        {
            SessionCache.GetValidSession(token);
            // NotRequired lets a request without a "params" array through, and it is rejected here
            // with an exception instead.
            if (jParams == null)
                throw new Exception("Отсутсвуют параметры");
            var pars = jParams.ToObject<List<ConfigParam>>();
            SNMPConfigControl.SetParams(pars);
            return ClientMsg.GetOKMessage();
        }
    }
}
