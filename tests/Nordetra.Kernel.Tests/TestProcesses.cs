using System;
using System.Collections.Generic;
using System.Threading;

namespace Nordetra.Kernel.Tests
{
    /// <summary>
    /// A work unit that records where it started, can be told to fail its first start, and can
    /// unload its own domain a while after it started.
    /// </summary>
    public class RecordingProcess : KernelProcess
    {
        public bool FailNextStart;
        public string StartedInDomain;
        public DomainRecorder Recorder;
        public int UnloadAfterMs = -1;

        protected override void OnStart() {
            base.OnStart();
            if (FailNextStart) {
                FailNextStart = false;
                throw new InvalidOperationException("start failed");
            }
            StartedInDomain = AppDomain.CurrentDomain.FriendlyName;
            if (Recorder != null)
                Recorder.Started(StartedInDomain);
            if (UnloadAfterMs >= 0)
                new Thread(() => { Thread.Sleep(UnloadAfterMs); AppDomain.Unload(AppDomain.CurrentDomain); }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Lives in the test's domain; the children of a worker domain report to it by proxy.
    /// </summary>
    public class DomainRecorder : MarshalByRefObject
    {
        public readonly List<string> Domains = new List<string>();
        public int ProviderCalls;
        public int Unloads;

        public void Started(string domain) {
            lock (Domains)
                Domains.Add(domain);
        }

        public void Asked() {
            Interlocked.Increment(ref ProviderCalls);
        }

        public void Unloaded(object sender, EventArgs e) {
            Interlocked.Increment(ref Unloads);
        }

        public override object InitializeLifetimeService() {
            return null;
        }
    }

    /// <summary>
    /// Creates two new RecordingProcess children on every call, in whatever domain it is asked.
    /// </summary>
    [Serializable]
    public class PairProvider : IKernelProcessProvider
    {
        public DomainRecorder Recorder;
        public int UnloadAfterMs = -1;

        public IEnumerable<KernelProcess> CreateProcesses() {
            if (Recorder != null) {
                Recorder.Asked();
                AppDomain.CurrentDomain.DomainUnload += Recorder.Unloaded;
            }
            return new KernelProcess[] {
                new RecordingProcess { Recorder = Recorder, UnloadAfterMs = UnloadAfterMs },
                new RecordingProcess { Recorder = Recorder }
            };
        }
    }
}
