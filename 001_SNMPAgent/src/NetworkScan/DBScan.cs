/*
 * Keeps IP ranges as rows of the SQLite table scans_ip, using the SQLiteAPI helper. A row is added
 * for a from/to address pair and later marked finished by matching the same pair. The whole list
 * can be read back or deleted.
 */
using AppServerBase.Utils;
using System;

namespace SNMPAgent.NetworkScan
{
    public class DBScan
    {
        private const string TB_SCANS_ITEMS = "scans_ip";

        private SQLiteAPI sqlite = new SQLiteAPI();

        public bool AddScanItem(string fromIP, string toIP)
        {
            // Each single quote in an address is doubled so the value stays inside its SQL string
            // literal. A null address becomes an empty literal, because concatenation treats null
            // as empty.
            return sqlite.InsertQuery("INSERT INTO scans_ip (fromIP,toIP) VALUES ('"+
                fromIP?.Replace("'", "''") + "', '" + toIP?.Replace("'", "''") + "') ");
        }

        public void SetScanItemFinished(string fromIP, string toIP)
        {
            var paramFrom = new SQLiteParam("_fromIP", fromIP);
            var paramTo = new SQLiteParam("_toIP", toIP);
            // Every row whose pair matches gets the database's current time, so repeated entries
            // for the same range are all stamped together.
            sqlite.InsertQueryParams("UPDATE scans_ip SET finished = CURRENT_TIMESTAMP WHERE fromIP = @_fromIP AND toIP = @_toIP ",
                paramFrom, paramTo);
        }

        public DataTableEx GetScanItemsList()
        {
            var dt = new DataTableEx();
            string query = "SELECT * FROM scans_ip";
            sqlite.QueryParams(query, dt);
            // An empty table gives null rather than an empty DataTableEx, so callers must check
            // for null.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return dt;
        }

        public bool CleanScanHistory()
        {
            return sqlite.InsertQuery("DELETE FROM scans_ip");
        }
    }
}
