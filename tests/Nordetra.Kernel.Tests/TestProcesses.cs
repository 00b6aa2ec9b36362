using System;
using System.Collections.Generic;

namespace Nordetra.Kernel.Tests
{
    /// <summary>
    /// A work unit that records where it started and can be told to fail its first start.
    /// </summary>
    public class RecordingProcess : KernelProcess
    {
        public bool FailNextStart;
        public string StartedInDomain;

        protected override void OnStart() {
            base.OnStart();
            if (FailNextStart) {
                FailNextStart = false;
                throw new InvalidOperationException("start failed");
            }
            StartedInDomain = AppDomain.CurrentDomain.FriendlyName;
        }
    }

    /// <summary>
    /// Creates two new RecordingProcess children on every call.
    /// </summary>
    [Serializable]
    public class PairProvider : IKernelProcessProvider
    {
        public virtual IEnumerable<KernelProcess> CreateProcesses() {
            return new KernelProcess[] { new RecordingProcess(), new RecordingProcess() };
        }
    }
}
