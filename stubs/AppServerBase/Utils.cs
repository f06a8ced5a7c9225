// Stand-in for the maker's AppServerBase.Utils, which no registry serves: logging, hashing,
// the DataTable helper and the regular-expression helper that 001_SNMPAgent calls.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AppServerBase.Utils
{
    public static class ServerLog
    {
        private static readonly object fileLock = new object();

        public static void Log(string message) => Log(message, "");

        public static void Log(string message, string category) => Write("log", message, category, true);

        public static void LogError(string message, string category) => Write("error", message, category, true);

        public static void LogDebug(string message) => Write("debug", message, "", false);

        private static void Write(string kind, string message, string category, bool console)
        {
            var line = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} [{kind}{(category == "" ? "" : " " + category)}] {message}";
            if (console)
                Console.WriteLine(line);
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, $"{kind}_{DateTime.Now:yyyyMMdd}.txt"), line + Environment.NewLine);
            }
        }
    }

    public static class HashMethods
    {
        public static string SHA256Hash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public class DataTableEx : DataTable
    {
        /// <summary>Each row as a T, through the [Column] names of T's properties.</summary>
        public JArray GetJSONObjectArray<T>() where T : new()
        {
            var list = new List<T>();
            foreach (DataRow row in Rows)
            {
                var item = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    var column = property.GetCustomAttribute<ColumnAttribute>()?.Name;
                    if (column == null || !Columns.Contains(column) || row[column] == DBNull.Value)
                        continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(row[column], type));
                }
                list.Add(item);
            }
            return JArray.FromObject(list);
        }

        /// <summary>True when both have the same columns and the same cells.</summary>
        public bool CompareTo(DataTableEx other) =>
            other != null && Columns.Count == other.Columns.Count && Rows.Count == other.Rows.Count &&
            Columns.Cast<DataColumn>().All(c => other.Columns.Contains(c.ColumnName)) &&
            Enumerable.Range(0, Rows.Count).All(i => Columns.Cast<DataColumn>().All(c =>
                Rows[i][c.ColumnName].ToString() == other.Rows[i][c.ColumnName].ToString()));
    }

    public static class RegexpUtils
    {
        public static List<string> ListMatches(string expr, string text) =>
            Regex.Matches(text, expr, RegexOptions.Multiline).Select(m => m.Value).ToList();
    }
}
