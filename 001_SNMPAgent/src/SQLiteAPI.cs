/*
 * SQLiteParam carries one named value that Run binds to a command. Every query and statement goes
 * through Run, which either borrows the connection left open by Open or makes and closes one of
 * its own.
 */
using System;
using System.Data;
using System.Data.SQLite;
using AppServerBase.Utils;

namespace SNMPAgent
{
    public class SQLiteParam
    {
        public string Name;
        public object Value;

        public SQLiteParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Runs SQL on the agent's database (GetServerDir() + DBLocation). Without Open, each call uses
    /// a connection of its own. A failed query gives null, a failed statement false.
    /// </summary>
    public class SQLiteAPI
    {
        /// <summary>
        /// Non-null only between Open and Close; Run uses it to tell whether the caller manages the
        /// connection.
        /// </summary>
        private SQLiteConnection connection;

        public void Open()
        {
            connection = new SQLiteConnection("Data Source=" + ServerConfig.GetServerDir() + ServerConfig.ConfData.DBLocation);
            connection.Open();
        }

        public void Close()
        {
            connection?.Close();
            connection = null;
        }

        public DataTable Query(string sql) => QueryParams(sql, new DataTable());

        public DataTable Query2Params(string sql, params SQLiteParam[] prms) => QueryParams(sql, new DataTable(), prms);

        public DataTable QueryParams(string sql, DataTable table, params SQLiteParam[] prms) =>
            Run(sql, prms, command =>
            {
                // The adapter fills the table the caller passed in, so QueryParams can return a
                // DataTable subclass such as DataTableEx.
                new SQLiteDataAdapter(command).Fill(table);
                return table;
            });

        public bool InsertQuery(string sql) => InsertQueryParams(sql);

        public bool InsertQueryParams2(string sql, params SQLiteParam[] prms) => InsertQueryParams(sql, prms);

        /// <summary>
        /// Success means ExecuteNonQuery returned a non-negative count; an exception gives
        /// default(bool), which is false.
        /// </summary>
        public bool InsertQueryParams(string sql, params SQLiteParam[] prms) =>
            Run(sql, prms, command => command.ExecuteNonQuery() >= 0);

        private T Run<T>(string sql, SQLiteParam[] prms, Func<SQLiteCommand, T> work)
        {
            bool own = connection == null;
            try
            {
                if (own)
                    Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    foreach (var prm in prms)
                        command.Parameters.AddWithValue(prm.Name, prm.Value);
                    return work(command);
                }
            }
            catch (Exception ex)
            {
                ServerLog.LogError("SQL: " + sql + "\n\n" + ex.Message, "db");
                return default(T);
            }
            finally
            {
                // Only a connection opened by this call is closed, so one from Open stays
                // available for the caller's next query.
                if (own)
                    Close();
            }
        }
    }
}
