/*
 * Runs two echo units in the calling process and two more in a separate domain, then starts an
 * isolated worker process and probes its control channel. Each echo unit prints its name, the
 * lifecycle event, and its domain and process id, so the output shows where each group ran. Start
 * and Stop calls go host by host in a fixed order, and the last line prints each host's final
 * State.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Nordetra.Kernel.Example
{
    /// <summary>
    /// A work unit that says where it runs.
    /// </summary>
    public class EchoProcess : KernelProcess
    {
        /// <summary>
        /// The label that begins every line this unit prints.
        /// </summary>
        private readonly string _name;

        public EchoProcess(string name) {
            _name = name;
        }

        protected override void OnStart() {
            say("started");
        }

        protected override void OnStop() {
            say("stopped");
        }

        private void say(string what) {
            Console.WriteLine("  {0} {1} in \"{2}\", process {3}", _name, what, AppDomain.CurrentDomain.FriendlyName, Process.GetCurrentProcess().Id);
        }
    }

    /// <summary>
    /// Serializable, like PairProvider in the tests, so it can be passed by value into the worker
    /// domain and asked there for its units.
    /// </summary>
    [Serializable]
    public class EchoProvider : IKernelProcessProvider
    {
        public IEnumerable<KernelProcess> CreateProcesses() {
            return new KernelProcess[] { new EchoProcess("unit A"), new EchoProcess("unit B") };
        }
    }

    public class Program
    {
        public static void Main() {
            GroupedKernelProcess inProcess = new GroupedKernelProcess(Guid.NewGuid(), new EchoProvider());
            AppDomainIsolatedGroupedKernelProcess inDomain = new AppDomainIsolatedGroupedKernelProcess(new EchoProvider());
            ProcessIsolatedGroupedKernelProcess inWorker = new ProcessIsolatedGroupedKernelProcess();

            Console.WriteLine("In-process group:");
            inProcess.Start();
            Console.WriteLine("AppDomain group:");
            inDomain.Start();
            Console.WriteLine("Worker process:");
            inWorker.Start();
            // The id string is the same one GetAddress turns into the worker's port and path.
            // IsOnline answers false rather than throwing when no answer comes in time.
            Console.WriteLine("  control channel online: {0}", new ProcessControllerClient(inWorker.Id.ToString()).IsOnline());

            Console.WriteLine("Stopping:");
            // Each Stop throws KernelException unless its host is Started.
            inProcess.Stop();
            inDomain.Stop();
            inWorker.Stop();
            Console.WriteLine("In-process group: {0}; AppDomain group: {1}; worker process: {2}", inProcess.State, inDomain.State, inWorker.State);
        }
    }
}
