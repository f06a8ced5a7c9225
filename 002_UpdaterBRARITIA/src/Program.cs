/*
 * This is the entry point. On Windows it runs the updater as a service through the service runner,
 * whose start hook calls Init. On other platforms it calls Init directly, then blocks on
 * resetEvent until Ctrl+C sets it. Init points logging at the log folder beside the executable and
 * starts an Update instance, whose timer does the actual work. Unhandled exceptions anywhere in
 * the domain are written to the log.
 */
using PeterKottas.DotNetCore.WindowsService;
using PeterKottas.DotNetCore.WindowsService.Interfaces;
using System;
using System.Threading;

namespace UpdaterBRARITIA
{
    class Program
    {
        /// <summary>
        /// The event starts unsignaled. On non-Windows the main thread waits on it so the process
        /// stays alive for the timer thread, and Ctrl+C signals it.
        /// </summary>
        static ManualResetEvent resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Инициализация
        /// </summary>
        static void Init()
        {
            // Logging is configured before any update run so that timer messages reach the log
            // folder; up to 7 log files are kept.
            ClassLog.SetLogConfiguration(AppDomain.CurrentDomain.BaseDirectory + "/log/", 7);

            // The Update instance stays alive through the timer delegate stored in
            // Program.timerStart, not through this local.
            Update update = new Update();
            update.Start();
        }
        /// <summary>
        /// update timer
        /// </summary>
        public static System.Threading.Timer timerStart;

        /// <summary>
        /// The service is registered under this name, and the console messages use it too.
        /// </summary>
        public static string serviceName = "WelranixUpdater";

        /// <summary>
        /// Класс указывает на Windows
        /// </summary>
        public class WelranixUpdater : IMicroService
        {


            /// <summary>
            /// Called from the runner's OnStart hook. It returns once the timer is scheduled,
            /// because Init does not block.
            /// </summary>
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
            // The handler is attached first so that failures during startup are logged too.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                StartService();
            }
            else
            {
                Init();
            }
            
            ClassLog.Log("Update service started.");
            
            Console.CancelKeyPress += (sender, eventArgs) =>
                                      {
                                          // Setting Cancel keeps Ctrl+C from terminating the
                                          // process at once; the event is set instead, so WaitOne
                                          // returns and Main ends normally.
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
            // The factory builds a fresh WelranixUpdater. OnStart and OnStop forward to that
            // instance, while the install, uninstall and error hooks only print to the console.
            ServiceRunner<WelranixUpdater>.Run(config =>
            {
                config.SetName(serviceName);
                
                config.Service(serviceConfig =>
               {
                   serviceConfig.ServiceFactory((extraArguments, microServiceController) =>
                   {
                       return new WelranixUpdater();
                   });

                   // OnStart forwards to WelranixUpdater.Start, which runs Init.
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
        /// Handle the content of the message property and perform programmatic actions.
        /// </summary> 
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The message and stack trace go to both the log file and the console through
            // ClassLog.Log.
            var ex = (Exception)(e.ExceptionObject);
            ClassLog.Log("Message: " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
