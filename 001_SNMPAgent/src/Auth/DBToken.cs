/*
 * Persists Session objects in the SQLite table session_cache through SQLiteAPI, so tokens outlive
 * the in-memory cache. Login inserts a row and a cache miss reads it back. Activity updates its
 * last_active column, logout deletes the row, and the periodic purge removes rows idle for three
 * days or more. Every method opens its own SQLiteAPI instance and keeps no state between calls.
 */
using System;
using System.Data;

namespace SNMPAgent.Auth
{
    /// <summary>
    /// Working with the session cache in db
    /// </summary>
    class DBToken
    {
        public void SetDBSession(Session session)
        {
            // Both created and last_active start as the date only, in yyyy-MM-dd form with no time
            // part; null session fields are stored as empty strings.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string query = "INSERT INTO session_cache (token, ip_addr_white, user_agent, host_name,host_address, login, created,last_active)" +
                           "VALUES (@token, @ip_addr_white, @user_agent, @host_name, @host_address, @login, @created, @last_active)";

            SQLiteParam[] prms =
            {
                new SQLiteParam("token", session.Token ?? ""),
                new SQLiteParam("ip_addr_white", session.ip_addr_white ?? ""),
                new SQLiteParam("user_agent", session.user_agent ?? ""),
                new SQLiteParam("host_name", session.HostName ?? ""),
                new SQLiteParam("host_address", session.HostAddress ?? ""),
                new SQLiteParam("login", session.login ?? ""),
                new SQLiteParam("created", today),
                new SQLiteParam("last_active", today)
            };

            SQLiteAPI api = new SQLiteAPI();
            api.InsertQueryParams(query, prms);
        }

        public Session GetDBSession(string token)
        {
            AppServerBase.Utils.ServerLog.LogDebug("Get db token");

            SQLiteAPI api = new SQLiteAPI();

            // Single quotes are doubled because the token is concatenated into a string literal; a
            // null token turns into an empty literal and matches rows stored with an empty token.
            string safeToken = token?.Replace("'", "''");
            DataTable dt = api.Query("select * from session_cache where token = '" + safeToken + "'");

            // A failed query (null table) and an unknown token both return null, which
            // CheckTokenValid treats as an invalid token.
            if (dt == null)
            {
                AppServerBase.Utils.ServerLog.LogDebug("Unable to get db token");
                return null;
            }
            else if (dt.Rows.Count == 0)
            {
                AppServerBase.Utils.ServerLog.LogDebug("Unable to get db token");
                return null;
            }

            DataRow row = dt.Rows[0];

            // Only the first matching row is used; the constructor sets Created and Lastactive to
            // the current time rather than the stored values, and mod_id stays -1.
            Session res = new Session(row["token"].ToString(),
                                      row["ip_addr_white"].ToString(),
                                      row["user_agent"].ToString(),
                                      row["host_name"].ToString(),
                                      row["host_address"].ToString());
            res.login = row["login"].ToString();

            AppServerBase.Utils.ServerLog.LogDebug("Got db token");

            return res;
        }

        public void SetDBLastActivity(string token)
        {
            SQLiteAPI api = new SQLiteAPI();

            // Unlike SetDBSession, last_active is bound here as a full DateTime value.
            SQLiteParam param_last_active = new SQLiteParam("last_active", DateTime.Now);
            SQLiteParam param_token = new SQLiteParam("_token", token);
            SQLiteParam[] prms = { param_last_active, param_token };

            api.InsertQueryParams("update session_cache set last_active = @last_active where token = @_token", prms);
        }

        public void CleanDBSession(string token)
        {
            SQLiteAPI api = new SQLiteAPI();
            string query = "DELETE FROM session_cache WHERE token = @_token";

            SQLiteParam param_token = new SQLiteParam("_token", token ?? "");
            SQLiteParam[] prms = { param_token };

            api.InsertQueryParams(query, prms);
        }

        public void CleanDBCache()
        {
            SQLiteAPI api = new SQLiteAPI();

            DateTime active_dt = DateTime.Now;
            // The cutoff is now minus three days, so rows whose last_active date falls on or
            // before that point are deleted.
            active_dt = active_dt.AddDays(-3);

            SQLiteParam param_active_dt = new SQLiteParam("active_dt", active_dt);
            SQLiteParam[] prms = { param_active_dt };

            api.InsertQueryParams("DELETE FROM session_cache WHERE date(last_active) <= @active_dt", prms);
        }
    }
}
