/*
 * Records upload attempts in upload_history: AddRecord inserts an in_progress row and returns its
 * id, SetUploadStatus later updates that row, and the two readers return rows newest first. Sign
 * hashes text with SHA-256 through HashMethods.
 */
using System;
using AppServerBase.Utils;

namespace SNMPAgent.Utils
{
    /// <summary>
    /// The history of uploads to the central server.
    /// </summary>
    class DBGeneral
    {
        private SQLiteAPI sqlite = new SQLiteAPI();

        public int AddRecord()
        {
            // One connection serves both statements because last_insert_rowid() reports the last
            // insert on the same connection; with a connection per call it would give 0.
            sqlite.Open();
            try
            {
                sqlite.InsertQuery("INSERT INTO upload_history (status) VALUES ('in_progress')");
                return Convert.ToInt32(sqlite.Query("SELECT last_insert_rowid()").Rows[0][0]);
            }
            finally
            {
                sqlite.Close();
            }
        }

        public void SetUploadStatus(int id, string status, string message)
        {
            sqlite.InsertQueryParams("UPDATE upload_history SET status = @status, message = @message WHERE id = @id",
                new SQLiteParam("status", status), new SQLiteParam("message", message), new SQLiteParam("id", id));
        }

        public DataTableEx GetUploadHistory()
        {
            return sqlite.QueryParams("SELECT * FROM upload_history ORDER BY id DESC", new DataTableEx()) as DataTableEx;
        }

        public DataTableEx GetLastSuccessfulUpload()
        {
            var dt = sqlite.QueryParams("SELECT * FROM upload_history WHERE status = 'success' ORDER BY id DESC LIMIT 1", new DataTableEx());
            // Null covers both a failed query and a history with no successful upload.
            if (dt == null || dt.Rows.Count == 0)
                return null;
            return dt as DataTableEx;
        }
    }

    public static class Sign
    {
        public static string GetSign(string text)
        {
            return HashMethods.SHA256Hash(text);
        }
    }
}
