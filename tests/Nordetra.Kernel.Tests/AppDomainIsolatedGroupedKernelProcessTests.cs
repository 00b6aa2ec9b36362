/*
 * Checks that a domain-isolated group runs its children in a worker domain, unloads that domain on
 * Stop, and restarts an unloaded domain only up to MaxRestarts.
 */
using System;
using System.Threading;
using Xunit;

namespace Nordetra.Kernel.Tests
{
    public class AppDomainIsolatedGroupedKernelProcessTests
    {
        [Fact]
        public void RunsTheGroupInAWorkerDomainUntilStopped() {
            DomainRecorder recorder = new DomainRecorder();
            AppDomainIsolatedGroupedKernelProcess host = new AppDomainIsolatedGroupedKernelProcess(new PairProvider { Recorder = recorder });

            host.Start();
            Assert.Equal(ProcessState.Started, host.State);
            // Both children report through the DomainRecorder proxy, so both entries name the same
            // worker domain.
            Assert.Equal(new[] { "Worker Domain " + host.Id, "Worker Domain " + host.Id }, recorder.Domains);
            Assert.NotEqual(AppDomain.CurrentDomain.FriendlyName, recorder.Domains[0]);

            host.Stop();
            Assert.Equal(ProcessState.Stopped, host.State);
            // Unloads counts DomainUnload events of the domain the provider ran in, so 1 means
            // Stop unloaded it.
            Assert.Equal(1, recorder.Unloads);
        }

        [Fact]
        public void UnloadedDomainIsRestartedAtMostMaxRestartsTimes() {
            DomainRecorder recorder = new DomainRecorder();
            // The first child unloads its own domain 3000 ms after each start.
            AppDomainIsolatedGroupedKernelProcess host = new AppDomainIsolatedGroupedKernelProcess(new PairProvider { Recorder = recorder, UnloadAfterMs = 3000 });
            host.MaxRestarts = 1;

            host.Start();
            // Waits up to 15 s for the second unload, then 1 s more so an extra restart would
            // show.
            for (int i = 0; i < 150 && recorder.Unloads < 2; i++)
                Thread.Sleep(100);
            Thread.Sleep(1000);

            Assert.Equal(ProcessState.Started, host.State);
            // Two provider calls are the first start plus one restart. The second unload brings no
            // third call, yet the host stays Started.
            Assert.Equal(2, recorder.ProviderCalls);
            Assert.Equal(2, recorder.Unloads);
            host.Stop();
            Assert.Equal(ProcessState.Stopped, host.State);
        }
    }
}
