/*
 * Exposes the "auth" HTTP module with three JSON methods. auth checks that login and passhash are
 * present and returns a new session token. logout ends the session for a token, and changePassword
 * replaces the configured password hash. Each method creates a fresh UserAuthorize and leaves
 * validation and storage to it, and errors surface as thrown exceptions. CheckLicense always
 * returns true.
 */
using System;
using System.Security.Cryptography;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using AppServerBase.Utils;
using SNMPAgent.Configuration;

namespace SNMPAgent.Auth
{
    [ServerModule("auth")]
    class AuthorizeModule : HttpServerModule
    {
        [ServerMethod("auth")]
        public JObject Auth([JSONParam("login")] string login,
                            [JSONParam("passhash")] string passhash)
        {
            // ip_addr_white and hostaddress both read UserHostAddress, so the stored session
            // carries the same address in both fields.
            string ip_addr_white = Context.Request.UserHostAddress;
            string userAgent = Context.Request.UserAgent;
            string hostname = Context.Request.UserHostName;
            string hostaddress = Context.Request.UserHostAddress;

            // Empty values are rejected here, before the password hash is compared or any session
            // is created.
            if (string.IsNullOrEmpty(login))
                throw new Exception("Логин не указан!");

            if (string.IsNullOrEmpty(passhash))
                throw new Exception("Пароль не указан");

            UserAuthorize userAuth = new UserAuthorize();
            Session session = userAuth.Authorize(login, passhash, userAgent, ip_addr_white, hostname, hostaddress);

            JObject json = ClientMsg.GetOKMessage();
            // Clients send this value back as the "token" parameter of logout and changePassword.
            json.Add("token", session.Token);

            return json;
        }

        [ServerMethod("logout")]
        public JObject Unregister([JSONParam("token")] string token)
        {
            if (string.IsNullOrEmpty(token))
                throw new Exception("Токен не указан!");

            UserAuthorize user = new UserAuthorize();
            user.DeAuthorize(token);

            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("changePassword")]
        public JObject ChangePassword([JSONParam("token")] string token,
                                          [JSONParam("oldPassHash")] string oldPassHash,
                                          [JSONParam("newPassHash")] string newPassHash)
        {

            if (string.IsNullOrEmpty(token))
                throw new Exception("Токен не указан!");

            UserAuthorize user = new UserAuthorize();
            return user.ChangePassword(token, oldPassHash, newPassHash);
        }

        protected override bool CheckLicense()
        {
            return true;
        }
    }
}
