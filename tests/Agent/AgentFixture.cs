using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Agent
{
    /// <summary>
    /// Runs the agent's own start once, in this process, on a fresh database and the shipped cfg/
    /// in the test output, with the two printer stand-ins restarted from their config files.
    /// </summary>
    public sealed class AgentFixture
    {
        public const string PassHash = "8c6976e5b5410415bde908bd4dee15dfb167a9c873fc4bb8a81f6f2ab448a918";
        public static readonly string Dir = AppContext.BaseDirectory;
        static readonly HttpClient http = new HttpClient();

        public AgentFixture()
        {
            Run("bash", Path.Combine(TestPaths.Repo, "stubs/printers/printers.sh"));
            foreach (var file in Directory.GetFiles(Path.Combine(TestPaths.Repo, "001_SNMPAgent/cfg")))
                File.Copy(file, Path.Combine(Dir, "cfg", Path.GetFileName(file)), true);
            File.Delete(Path.Combine(Dir, "snmpagent.db"));
            SNMPAgent.Program.Init();
            // Yesterday's reading of the first printer's page counter, which printed_today counts from.
            new SNMPAgent.SQLiteAPI().InsertQuery("INSERT INTO value_statistics (serial, prop_name, value, created) " +
                "VALUES ('" + Serial2 + "', 'printed_count', '15000', datetime('now', '-1 day'))");
        }

        public const string Serial2 = "PHBQA00001", Serial3 = "VCF9B00002";

        /// <summary>The device with this serial in device/deviceList, or null.</summary>
        public static JObject Device(string token, string serial) =>
            new SNMPAgent.DeviceControl.DeviceModule().GetDeviceList(token)["devices"]?
                .FirstOrDefault(d => (string)d["serial"] == serial) as JObject;

        /// <summary>The printer at 127.0.0.2, added by hand and approved.</summary>
        public static JObject EnsurePrinter2(string token)
        {
            new SNMPAgent.DeviceControl.DeviceModule().AddDevice(token, 1, "127.0.0.2", "", "", "public");
            new SNMPAgent.NetworkScan.ScanModule().ApproveDevice(token, Serial2, true);
            return Device(token, Serial2);
        }

        public static void Run(string file, params string[] args)
        {
            using var process = Process.Start(file, args);
            process.WaitForExit();
        }

        /// <summary>Sets a value on a printer stand-in, as its panel would.</summary>
        public static void SnmpSet(string ip, string oid, string type, string value) =>
            Run("snmpset", "-v2c", "-c", "private", ip, oid, type, value);

        public static JObject Post(string path, object body, int port = 8081)
        {
            var content = new StringContent(JObject.FromObject(body).ToString());
            var answer = http.PostAsync($"http://127.0.0.1:{port}/{path}", content).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        public static string Login(int port = 8081) =>
            (string)Post("auth/auth", new { login = "admin", passhash = PassHash }, port)["token"];

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(500);
            Assert.True(condition(), "condition not met in " + seconds + " s");
        }

        /// <summary>
        /// The agent started again, as after a restart: a new copy of its assembly with fresh
        /// static state, on the same database (or the one named) and cfg/, serving on another port.
        /// </summary>
        public static Assembly Restart(int port, string database = "snmpagent.db")
        {
            var configPath = Path.Combine(Dir, "cfg/config.json");
            var config = File.ReadAllText(configPath);
            File.WriteAllText(configPath, JObject.Parse(config).With("WebAppPort", port).With("DBLocation", database).ToString());
            try
            {
                var agent = new AssemblyLoadContext("restart-" + port).LoadFromAssemblyPath(Path.Combine(Dir, "SNMPAgent.dll"));
                agent.GetType("SNMPAgent.Program").GetMethod("Init").Invoke(null, null);
                return agent;
            }
            finally
            {
                File.WriteAllText(configPath, config);
            }
        }

        /// <summary>Calls a module method of a restarted agent and reads its answer.</summary>
        public static JObject Call(Assembly agent, string module, string method, params object[] args)
        {
            var type = agent.GetType(module);
            var answer = type.GetMethod(method).Invoke(Activator.CreateInstance(type, true), args);
            return JObject.Parse(answer.ToString());
        }
    }

    static class JObjectExtensions
    {
        public static JObject With(this JObject o, string name, JToken value)
        {
            o[name] = value;
            return o;
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }
}
