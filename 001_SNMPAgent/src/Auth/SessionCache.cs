/*
 * Keeps live sessions in a thread-safe dictionary keyed by token, with the session_cache table as
 * backing store. Init must run before any other member, since it creates the dictionary and starts
 * the cleaning timer; calling it again replaces the dictionary and drops all cached sessions.
 * Token checks read the cache first, then fall back to the database and re-cache what they find. A
 * token therefore survives a restart or eviction until the database purge removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppServerBase.HttpServer;

namespace SNMPAgent.Auth
{
    public static class SessionCache
    {
        private static ConcurrentDictionary<string, Session> SessionData;
        private static Timer CleaningSessionTimer;
        private static object sessLock;

        static SessionCache()
        {
            sessLock = new object();
        }

        private static void SetSessionCleaningTimer()
        {
            CleaningSessionTimer = new Timer(OnTimedEvent);

            // The same value is used as due time and period, so cleaning repeats every 40 minutes.
            int period = 40 * 60 * 1000; //40 min wait after restart

            CleaningSessionTimer.Change(period, period);
        }

        public static void Init()
        {
            SessionData = new ConcurrentDictionary<string, Session>();
            SetSessionCleaningTimer();
        }

        private static void OnTimedEvent(Object source)
        {
            Console.WriteLine("The Cleaning event was raised at " + DateTime.Now.ToString("0:HH:mm:ss.fff"));

            DBToken token = new DBToken();

            // Activity is written back for every cached session first, so the three-day database
            // purge that follows does not delete rows of sessions still held in memory.
            foreach (KeyValuePair<string, Session> keyValuePair in SessionData.ToArray())
            {
                token.SetDBLastActivity(keyValuePair.Value.Token);
            }

            token.CleanDBCache();

            foreach (KeyValuePair<string, Session> keyValuePair in SessionData.ToArray())
            {
                // A session idle 30 minutes or more is evicted: Lastactive 10:00 gives 10:30, so a
                // run at 10:40 removes it, while a run at 10:20 keeps it.
                DateTime ActiveDatetime = keyValuePair.Value.Lastactive.AddMinutes(30);

                if (DateTime.Compare(DateTime.Now, ActiveDatetime) >= 0)
                    RemoveSession(keyValuePair.Key);
            }
        }

        /// <summary>
        /// Получаем сессию из коллекции
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static Session GetSession(string token)
        {
            Session res;

            // A missing token yields null rather than an exception.
            if (SessionData.ContainsKey(token) && SessionData.TryGetValue(token, out res))
            {
                return res;
            }
            return null;
        }

        public static void RemoveSession(string token)
        {
            Session sess;

            if (SessionData.TryGetValue(token, out sess))
            {
                // Eviction also records last activity in the database, refreshing the row against
                // the three-day purge.
                if (sess != null)
                {
                    DBToken db_token = new DBToken();
                    db_token.SetDBLastActivity(token);

                    Session sessoutput;
                    SessionData.TryRemove(token, out sessoutput);
                }
            }
        }

        public static void AddSession(Session session)
        {
            // An existing entry for the token is kept, and the new session object is ignored.
            if (!SessionData.ContainsKey(session.Token))
                SessionData.TryAdd(session.Token, session);
        }

        public static void UpdateModifications(long src_mod_id, long tgt_mod_id)
        {
            foreach (KeyValuePair<string, Session> keyValuePair in SessionData.ToArray())
            {
                if (keyValuePair.Value.mod_id == src_mod_id)
                    keyValuePair.Value.mod_id = tgt_mod_id;
            }
        }

        public static Session GetValidSession(String token)
        {
            if (!CheckTokenValid(token))
            {
                Console.WriteLine("Invalid Token! - {0}", token);
                throw new ServerException(ClientMsg.GetErrorMsgJson("Invalid Token!", "INVALID_TOKEN"));
            }

            // The cleaning timer may have dropped it from the cache since the check; the database
            // still holds it.
            Session session = SessionCache.GetSession(token) ?? new DBToken().GetDBSession(token);
            // Refreshing Lastactive restarts the 30-minute idle window checked by the cleaning
            // timer.
            session.Lastactive = DateTime.Now;

            return session;
        }

        public static bool CheckTokenValid(string token)
        {
            Session session = SessionCache.GetSession(token);

            if (session == null)
            {
                DBToken dbtoken = new DBToken();
                session = dbtoken.GetDBSession(token);

                if (session == null)
                {
                    return false;
                }

                // A session found only in the database gets its last_active refreshed and is put
                // back in the cache; a cache hit returns true without touching the database.
                dbtoken.SetDBLastActivity(token);
                SessionCache.AddSession(session);
            }

            return true;
        }
    }
}
