/*
 * Runs the real nesb-wp.exe worker and checks it over its control channel: it is online after
 * Start, offline after Stop, restarted after being killed only up to MaxRestarts, and it ends once
 * its parent exits. Worker processes are found through /proc, so the kill helper works only on
 * Linux. A refused login makes Start fail and leaves the host Crashed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Nordetra.Kernel.Tests
{
    public class ProcessIsolatedGroupedKernelProcessTests
    {
        /// <summary>
        /// The worker is expected next to the kernel assembly.
        /// </summary>
        private static readonly string workerPath = Path.Combine(Path.GetDirectoryName(typeof(KernelProcess).Assembly.Location), "nesb-wp.exe");

        /// <summary>
        /// Polls up to 60 times, 500 ms apart, until IsOnline gives the wanted answer, then asks
        /// once more for the result.
        /// </summary>
        private static bool waitOnline(ProcessControllerClient client, bool online) {
            for (int i = 0; i < 60 && client.IsOnline() != online; i++)
                Thread.Sleep(500);
            return client.IsOnline() == online;
        }

        /// <summary>
        /// Kills the worker of a controller id, found by its command line.
        /// </summary>
        private static void killWorker(Guid id) {
            // Each numeric directory is a process id, and its cmdline holds that process's
            // arguments, including /controllerId=<id>.
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid) && File.Exists(dir + "/cmdline") && File.ReadAllText(dir + "/cmdline").Contains("/controllerId=" + id))
                    Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public void StartRunsTheWorkerAndStopEndsIt() {
            ProcessIsolatedGroupedKernelProcess host = new ProcessIsolatedGroupedKernelProcess();
            ProcessControllerClient client = new ProcessControllerClient(host.Id.ToString());

            host.Start();
            Assert.Equal(ProcessState.Started, host.State);
            // Polls, since the worker may not be listening yet when Start returns.
            Assert.True(waitOnline(client, true));

            host.Stop();
            Assert.Equal(ProcessState.Stopped, host.State);
            // No polling here: the worker is expected to be gone once Stop returns.
            Assert.False(client.IsOnline());
        }

        [Fact]
        public void ExitedWorkerIsRestartedAtMostMaxRestartsTimes() {
            ProcessIsolatedGroupedKernelProcess host = new ProcessIsolatedGroupedKernelProcess();
            host.MaxRestarts = 1;
            ProcessControllerClient client = new ProcessControllerClient(host.Id.ToString());
            host.Start();

            // The kill ends the worker at once, so a worker online afterwards is a restarted one.
            killWorker(host.Id);
            Assert.True(waitOnline(client, true));

            // The second kill exceeds MaxRestarts 1, so the worker must go offline and still be
            // offline 4 s later.
            killWorker(host.Id);
            Assert.True(waitOnline(client, false));
            Thread.Sleep(4000);
            Assert.False(client.IsOnline());
            // Stop throws unless the host is Started, so the host is expected to stay Started
            // after its restarts run out.
            host.Stop();
        }

        [Fact]
        public void RefusedLoginCrashesTheStart() {
            ProcessIsolatedGroupedKernelProcess host = new ProcessIsolatedGroupedKernelProcess();
            bool changed = false;
            host.LoginChanged += (sender, e) => changed = true;

            // SetLogin raises LoginChanged at once. The login failure only shows when Start
            // creates the worker.
            host.SetLogin("NT AUTHORITY", "NETWORK SERVICE", "secret");
            Assert.True(changed);
            Win32Exception error = Assert.Throws<Win32Exception>(() => host.Start());
            Assert.Equal(1326, error.NativeErrorCode);
            Assert.Equal(ProcessState.Crashed, host.State);
        }

        [Fact]
        public void CreateServiceProcessRejectsNoAccountAndMissingFiles() {
            // BuiltInUser.None is refused with NotSupportedException, and a missing executable
            // with FileNotFoundException.
            Assert.Throws<NotSupportedException>(() => ProcessCreation.CreateServiceProcess(BuiltInUser.None, workerPath, ""));
            Assert.Throws<FileNotFoundException>(() => ProcessCreation.CreateServiceProcess(BuiltInUser.System, workerPath + ".missing", ""));
        }

        [Fact]
        public void ServiceProcessRunsTheWorkerUntilItsParentExits() {
            // A sleep process serves as a parent that the test can kill.
            Process parent = Process.Start("sleep", "60");
            string id = Guid.NewGuid().ToString();
            // Uses the same argument format that the worker's Main parses.
            Process worker = ProcessCreation.CreateServiceProcess(BuiltInUser.LocalService, workerPath, "/parentPID=" + parent.Id + " /controllerId=" + id);

            Assert.False(worker.HasExited);
            Assert.True(waitOnline(new ProcessControllerClient(id), true));

            // The worker checks its parent about once per second, so the 40 checks 250 ms apart
            // below give it about 10 s to exit.
            parent.Kill();
            parent.WaitForExit();
            // Mono's WaitForExit does not wait for a process that Mono did not start.
            for (int i = 0; i < 40 && !worker.HasExited; i++)
                Thread.Sleep(250);
            Assert.True(worker.HasExited);
        }
    }
}
