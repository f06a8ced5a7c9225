/*
 * Holds one login's token, client details and timestamps, shared by SessionCache in memory and
 * DBToken in the database; the token constructor stamps Created and Lastactive with the current
 * time.
 */
using System;

namespace SNMPAgent.Auth
{
    public class Session
    {
        public Session()
        {
        }

        public Session(string token, string ip_addr_white, string userAgent, string hostname, string hostaddress)
        {
            Token = token;
            user_agent = userAgent;
            HostAddress = hostaddress;
            HostName = hostname;
            this.ip_addr_white = ip_addr_white;
            Created = DateTime.Now;
            Lastactive = DateTime.Now;
        }

        public long user_id;
        public int requiresession;
        public string user_agent;
        public string ip_addr_white;
        public string login;
        public string Token;
        public string HostName;
        public string HostAddress;

        /// <summary>
        /// Starts at -1; SessionCache.UpdateModifications changes it only for sessions whose value
        /// equals its source id.
        /// </summary>
        public long mod_id = -1;

        public DateTime Created;

        public DateTime Lastactive;
    }
}
