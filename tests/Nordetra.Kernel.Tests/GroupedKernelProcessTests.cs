/*
 * Checks the lifecycle rules of ProcessObject through a group and a KernelHost: a restart runs
 * fresh children, transitions that are not allowed throw KernelException, and a failed start
 * leaves Crashed but can be retried.
 */
using System;
using System.Linq;
using Xunit;

namespace Nordetra.Kernel.Tests
{
    public class GroupedKernelProcessTests
    {
        [Fact]
        public void StartStopAndRestartRunOnlyTheLatestChildren() {
            GroupedKernelProcess group = new GroupedKernelProcess(Guid.NewGuid(), new PairProvider());

            group.Start();
            // ToArray takes a snapshot, since a later Start fills Processes with other children.
            KernelProcess[] first = group.ProcessKernel.Processes.ToArray();
            Assert.Equal(ProcessState.Started, group.State);
            Assert.Equal(2, first.Length);
            Assert.All(first, p => Assert.Equal(ProcessState.Started, p.State));

            group.Stop();
            Assert.Equal(ProcessState.Stopped, group.State);
            Assert.All(first, p => Assert.Equal(ProcessState.Stopped, p.State));

            group.Start();
            KernelProcess[] second = group.ProcessKernel.Processes.ToArray();
            Assert.Equal(2, second.Length);
            // PairProvider makes new children on every call, so the second start shares none with
            // the first, and the first stay Stopped.
            Assert.Empty(second.Intersect(first));
            Assert.All(second, p => Assert.Equal(ProcessState.Started, p.State));
            Assert.All(first, p => Assert.Equal(ProcessState.Stopped, p.State));
        }

        [Fact]
        public void TransitionsTheLifecycleDoesNotAllowThrow() {
            GroupedKernelProcess group = new GroupedKernelProcess(Guid.NewGuid(), new PairProvider());

            KernelException stop = Assert.Throws<KernelException>(() => group.Stop());
            // The message comes from the resource format filled with the current state, the wanted
            // state and the object.
            Assert.Equal(string.Format(Resources.ExceptionCannotTransitionProcessState, ProcessState.Stopped, ProcessState.Stopping, group), stop.Message);

            group.Start();
            KernelException start = Assert.Throws<KernelException>(() => group.Start());
            // The same format as a literal: Start from Started is refused before any state
            // changes.
            Assert.Equal("Cannot transition process from state [Started] to [Starting] (" + group + ")", start.Message);
        }

        [Fact]
        public void FailedStartLeavesCrashedAndCanBeStartedAgain() {
            RecordingProcess child = new RecordingProcess { FailNextStart = true };
            KernelHost host = new KernelHost();
            host.Processes.Add(child);

            // The child's exception passes through the host's OnStart, and both objects are left
            // Crashed.
            Assert.Throws<InvalidOperationException>(() => host.Start());
            Assert.Equal(ProcessState.Crashed, host.State);
            Assert.Equal(ProcessState.Crashed, child.State);

            // FailNextStart has been cleared and Start accepts Crashed, so this start succeeds.
            host.Start();
            Assert.Equal(ProcessState.Started, host.State);
            Assert.Equal(ProcessState.Started, child.State);
        }
    }
}
