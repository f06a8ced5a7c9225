/*
 * Loads ConfData from JSON when ServerConfig is first used, writes it back indented through
 * WriteMainConf, and lists the host's unicast addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace SNMPAgent
{
    public class ConfData
    {
        public string AppServerDomain;
        public int WebAppPort;
        public float UploadHours;
        public List<string> SystemGroups;
        public List<string> SystemParams;
        public string PassHash;
        public string DBLocation;
    }

    /// <summary>
    /// The main settings, read from cfg/config.json beside the binary.
    /// </summary>
    public static class ServerConfig
    {
        /// <summary>
        /// Declared before ConfData because static initialisers run in text order and ConfData
        /// reads this path.
        /// </summary>
        private static readonly string ConfPath = GetServerDir() + "cfg/config.json";

        /// <summary>
        /// A missing or unreadable file makes the type initialiser throw, so every later use of
        /// ServerConfig fails.
        /// </summary>
        public static ConfData ConfData = JsonConvert.DeserializeObject<ConfData>(File.ReadAllText(ConfPath));

        public static void WriteMainConf()
        {
            File.WriteAllText(ConfPath, JsonConvert.SerializeObject(ConfData, Formatting.Indented));
        }

        public static string GetServerDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static List<string> GetAddressList()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address.ToString())
                .ToList();
        }
    }
}
