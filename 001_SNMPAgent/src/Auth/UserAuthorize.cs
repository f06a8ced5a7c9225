/*
 * Implements login, logout and password change on top of SessionCache and DBToken. Login compares
 * the supplied hash with the single configured hash in ServerConfig.ConfData.PassHash; the login
 * name is only recorded in the session and the logs. On success, a session with a fresh random
 * token is cached first and then written to the database. Changing the password rewrites that
 * configured hash and saves the main configuration.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using AppServerBase.Utils;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Configuration;

namespace SNMPAgent.Auth
{
    class UserAuthorize
    {
        public UserAuthorize()
        {
        }

        public bool IsAuthorized()
        {
            return false;
        }

        /// <summary>
        /// Create session 
        /// </summary>
        /// <param name="login"></param>
        /// <param name="userAgent"></param>
        /// <param name="clientIP"></param>
        /// <param name="userHost"></param>
        /// <param name="userHostAddress"></param> 
        /// <returns></returns>
        Session AddSession(string login, string userAgent, string clientIP, string userHost, string userHostAddress)
        {
            byte[] randomBytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(randomBytes);

            // The token is SHA256Hash of the current time text joined with SHA256Hash of the
            // current millisecond and 32 random bytes in Base64; the random bytes make two logins
            // in the same millisecond still hash different input.
            Session session = new Session(HashMethods.SHA256Hash(DateTime.Now.ToString() + HashMethods.SHA256Hash(DateTime.Now.Millisecond.ToString() + Convert.ToBase64String(randomBytes))), clientIP, userAgent, userHost, userHostAddress);

            session.login = login;
            SessionCache.AddSession(session);
            return session;
        }

        public Session Authorize(string login, string passhash, string userAgent, string clientIP, string userHost, string userHostAddress)
        {
            //Measuring registration 
            Stopwatch stopWatch = Stopwatch.StartNew();

            Session session = null;
            stopWatch.Stop();
            TimeSpan ts = TimeSpan.FromMilliseconds(stopWatch.ElapsedMilliseconds);
            string elapsedTime = String.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
                            ts.Hours,
                            ts.Minutes,
                            ts.Seconds,
                            ts.Milliseconds);

            try
            {
                // A mismatch is logged under "auth" and reported to the client with the generic
                // code INVALID_LOGIN_OR_PASSWORD, without saying which part was wrong.
                if (passhash != ServerConfig.ConfData.PassHash)
                    throw new Exception("Invalid password!");
            }
            catch (Exception ex)
            {
                ServerLog.LogError("Invalid password; login - " + login + "\n\n" + ex.Message + "\n\n" + ex.StackTrace, "auth");
                ServerLog.Log("Invalid password;  login - " + login, "auth");
                Console.WriteLine(ex.Message);

                throw new ServerException(ClientMsg.GetErrorMsgJson("Invalid login or password!", "INVALID_LOGIN_OR_PASSWORD"));
            }

            // The session is cached before it is persisted, so the token works at once even if the
            // database insert below fails.
            session = AddSession(login, userAgent, clientIP, userHost, userHostAddress);

            Console.WriteLine("register of " + login + " elapsed: " + elapsedTime);

            try
            {
                DBToken dbToken = new DBToken();
                dbToken.SetDBSession(session);
            }
            catch (Exception ex)
            {
                // A database failure is only logged and the session is still returned, but it then
                // lives only in memory and becomes invalid once evicted or after a restart.
                ServerLog.LogError("Invalid password; login - " + login + "" + "\n\n" + ex.Message + "\n\n" + ex.StackTrace, "auth");

                Console.WriteLine(ex.Message);
            }


            return session;
        }

        public void DeAuthorize(string token)
        {
            // A token kept only in the database (after a restart or the cache purge) is loaded too,
            // so its row is deleted.
            Session session = SessionCache.CheckTokenValid(token) ? SessionCache.GetSession(token) : null;

            // Unknown or invalid tokens end silently without an error.
            if (session == null)
                return;

            ServerLog.Log("User deauthorize, login = " + session.login, "auth");
            ServerLog.Log("User deauthorize, login = " + session.login);

            DBToken dbToken = new DBToken();
            // The database row is deleted before the cache entry, so no later lookup can reload
            // the session from the database.
            dbToken.CleanDBSession(token);

            SessionCache.RemoveSession(token);
        }

        public JObject ChangePassword(string token, string oldPassHash, string newPassHash)
        {
            try
            {
                // Used only to validate the token; a failure is logged and rethrown as a plain
                // Exception carrying the original message.
                Session session = SessionCache.GetValidSession(token);

            }
            catch (Exception ex)
            {
                ServerLog.LogError("Invalid token - " + token + "; ", "auth");
                ServerLog.Log("Invalid token - " + token + ";", "auth");
                throw new Exception(ex.Message);
            }

            if (oldPassHash != ServerConfig.ConfData.PassHash)
            {
                throw new Exception("Invalid password!");
            }


            // The new hash is stored as given and saved with WriteMainConf; existing sessions are
            // left valid.
            ServerConfig.ConfData.PassHash = newPassHash;
            ServerConfig.WriteMainConf();

            return ClientMsg.GetOKMessage();
        }
    }
}
