using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;

namespace Nordetra.Kernel.Worker
{
    /// <summary>
    /// The worker process nesb-wp.exe: serves the control channel of its controller id until it is
    /// asked to shut down or its parent process exits.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args) {
            int parentPid = -1;
            string controllerId = null;
            foreach (string arg in args) {
                if (arg.StartsWith("/parentPID=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(arg.Substring("/parentPID=".Length), out parentPid);
                else if (arg.StartsWith("/controllerId=", StringComparison.OrdinalIgnoreCase))
                    controllerId = arg.Substring("/controllerId=".Length);
            }
            if (parentPid < 0 || string.IsNullOrEmpty(controllerId)) {
                Console.Error.WriteLine("usage: nesb-wp.exe /parentPID=<pid> /controllerId=<id>");
                return 1;
            }

            Uri address = ProcessControllerClient.GetAddress(controllerId);
            ControllerService service = new ControllerService();
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IProcessControllerService), ProcessControllerClient.CreateBinding(), address);
            host.Open();
            Console.WriteLine("nesb-wp {0} serves controller {1} at {2}", Process.GetCurrentProcess().Id, controllerId, address);

            // Checks once per second that the parent still runs.
            while (!service.ShutdownRequested.WaitOne(1000) && isRunning(parentPid)) {
            }
            // The reply to Shutdown leaves first. Close would wait for calls that arrive meanwhile,
            // which Mono's host never answers, so the host is aborted.
            Thread.Sleep(500);
            host.Abort();
            // Ends at once: returning from Main can leave Mono waiting on the host's pool threads.
            Environment.Exit(0);
            return 0;
        }

        private static bool isRunning(int pid) {
            // Mono's HasExited misjudges a process that it did not start, so only its absence counts.
            try {
                Process.GetProcessById(pid).Dispose();
                return true;
            } catch (ArgumentException) {
                return false;
            }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class ControllerService : IProcessControllerService
        {
            public readonly ManualResetEvent ShutdownRequested = new ManualResetEvent(false);

            public int GetProcessId() {
                return Process.GetCurrentProcess().Id;
            }

            public void Ping() {
            }

            public void Shutdown() {
                ShutdownRequested.Set();
            }
        }
    }
}
