/*
 * Starts the SNMP agent: on Windows it runs as a service whose start callback calls Init,
 * elsewhere it calls Init directly and then blocks until Ctrl+C. Init creates the SQLite database
 * from schema.sql when the configured file is missing, then initialises sessions, reads the device
 * configuration, loads the devices and starts the HTTP server, in that order. Unhandled exceptions
 * are logged with their stack trace.
 */
using AppServerBase.HttpServer;
using AppServerBase.Utils;
using PeterKottas.DotNetCore.WindowsService;
using PeterKottas.DotNetCore.WindowsService.Interfaces;
using SNMPAgent.Auth;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using System;
using System.IO;
using System.Threading;

namespace SNMPAgent
{
    class Program
    {
        /// <summary>
        /// Set only by the Ctrl+C handler; Main waits on it outside Windows so the process keeps
        /// running after Init returns.
        /// </summary>
        static ManualResetEvent resetEvent = new ManualResetEvent(false);

        public static string serviceName = "SNMPAgent";

        /// <summary>
        /// Инициализация: база данных (из schema.sql, если её нет), сессии, конфигурация
        /// устройств, устройства из базы и HTTP-сервер.
        /// </summary>
        public static void Init()
        {
            // DBLocation is appended to the base directory, so it is taken as a path relative to
            // it.
            string dbPath = ServerConfig.GetServerDir() + ServerConfig.ConfData.DBLocation;
            // Only a missing file leads to running schema.sql; an existing database file is used
            // as it is.
            if (!File.Exists(dbPath))
                new SQLiteAPI().InsertQuery(File.ReadAllText(ServerConfig.GetServerDir() + "schema.sql"));

            SessionCache.Init();
            SNMPConfigControl.ReadConfiguraion();
            DevicesModel.InitData();
            AppServer.Start(ServerConfig.ConfData.WebAppPort, typeof(Program).Assembly);
        }

        /// <summary>
        /// Класс указывает на Windows
        /// </summary>
        public class SNMPAgentService : IMicroService
        {
            public void Start()
            {
                Program.Init();
            }

            public void Stop()
            {
            }
        }

        /// <summary>
        /// старт главного потока.
        /// </summary>
        static void Main(string[] args)
        {
            // Registered first, so failures during start-up are logged too.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                StartService();
            }
            else
            {
                Init();
            }

            ServerLog.Log("SNMP agent started.");

            Console.CancelKeyPress += (sender, eventArgs) =>
                                      {
                                          // Cancelling keeps the runtime from ending the process
                                          // at once, so WaitOne in Main returns and Main finishes
                                          // normally.
                                          eventArgs.Cancel = true;
                                          resetEvent.Set();
                                      };
            // On Windows the service runner returns once the service has stopped.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                resetEvent.WaitOne();
        }

        /// <summary>
        /// Старт службы
        /// </summary>
        static void StartService()
        {
            // Run blocks while the service runs; the OnStart callback is what reaches Init,
            // through SNMPAgentService.Start.
            ServiceRunner<SNMPAgentService>.Run(config =>
            {
                config.SetName(serviceName);

                config.Service(serviceConfig =>
                {
                    serviceConfig.ServiceFactory((extraArguments, microServiceController) =>
                    {
                        return new SNMPAgentService();
                    });

                    serviceConfig.OnStart((service, extraArguments) =>
                    {
                        Console.WriteLine("Service {0} started", serviceName);
                        service.Start();
                    });

                    serviceConfig.OnStop(service =>
                    {
                        Console.WriteLine("Service {0} stopped", serviceName);
                        service.Stop();
                    });
                    serviceConfig.OnInstall(service =>
                    {
                        Console.WriteLine("Service {0} installed", serviceName);
                    });
                    serviceConfig.OnUnInstall(service =>
                    {
                        Console.WriteLine("Service {0} uninstalled", serviceName);
                    });
                    serviceConfig.OnError(e =>
                    {
                        Console.WriteLine("Service {0} errored with exception : {1}", serviceName, e.Message);
                    });
                });
            });
        }

        /// <summary>
        /// Logs under an empty category; the handler cannot mark the exception handled, so the
        /// process still ends after it.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)(e.ExceptionObject);
            ServerLog.LogError("Message: " + ex.Message + "\n" + ex.StackTrace, "");
        }
    }
}
