// Stand-in for the PeterKottas.DotNetCore.WindowsService library, which no registry here serves.
// Only the members that the two Program files call. It does not install a Windows service:
// Run builds the service through the factory, starts it in the console and returns once it has
// stopped (Ctrl+C, or the service's own controller).
using PeterKottas.DotNetCore.WindowsService.Interfaces;
using System;
using System.Collections.Generic;

namespace PeterKottas.DotNetCore.WindowsService.Interfaces
{
    public interface IMicroService
    {
        void Start();
        void Stop();
    }

    public interface IMicroServiceController
    {
        void Stop();
    }
}

namespace PeterKottas.DotNetCore.WindowsService
{
    public class ServiceConfigurator<T> : IMicroServiceController where T : IMicroService
    {
        internal Func<List<string>, IMicroServiceController, T> Factory;
        internal Action<T, List<string>> Started;
        internal Action<T> Stopped;
        internal Action<Exception> Errored;
        internal T Service;
        internal System.Threading.ManualResetEvent Ended = new System.Threading.ManualResetEvent(false);

        public void ServiceFactory(Func<List<string>, IMicroServiceController, T> factory) => Factory = factory;
        public void OnStart(Action<T, List<string>> onStart) => Started = onStart;
        public void OnStop(Action<T> onStop) => Stopped = onStop;
        public void OnInstall(Action<T> onInstall) { }
        public void OnUnInstall(Action<T> onUnInstall) { }
        public void OnError(Action<Exception> onError) => Errored = onError;
        public void Stop()
        {
            Stopped?.Invoke(Service);
            Ended.Set();
        }
    }

    public class HostConfigurator<T> where T : IMicroService
    {
        internal string Name;
        internal ServiceConfigurator<T> ServiceConfig = new ServiceConfigurator<T>();

        public void SetName(string name) => Name = name;
        public void Service(Action<ServiceConfigurator<T>> configure) => configure(ServiceConfig);
    }

    public static class ServiceRunner<T> where T : IMicroService
    {
        public static int Run(Action<HostConfigurator<T>> configure)
        {
            var host = new HostConfigurator<T>();
            configure(host);
            var service = host.ServiceConfig;
            try
            {
                var arguments = new List<string>(Environment.GetCommandLineArgs());
                service.Service = service.Factory(arguments, service);
                service.Started?.Invoke(service.Service, arguments);
                Console.CancelKeyPress += (sender, eventArgs) =>
                {
                    eventArgs.Cancel = true;
                    service.Stop();
                };
                service.Ended.WaitOne();
                return 0;
            }
            catch (Exception e)
            {
                service.Errored?.Invoke(e);
                return 1;
            }
        }
    }
}
