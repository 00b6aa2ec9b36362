using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Nordetra.Kernel
{
    /// <summary>
    /// Holds a set of KernelProcess objects: starting the host starts each of them, stopping it
    /// stops those that are Started.
    /// </summary>
    public class KernelHost : ProcessObject
    {
        private readonly Collection<KernelProcess> _processes = new ProcessCollection();

        public Collection<KernelProcess> Processes {
            get { return _processes; }
        }

        protected override void OnStart() {
            foreach (KernelProcess process in _processes)
                process.Start();
        }

        protected override void OnStop() {
            foreach (KernelProcess process in _processes) {
                if (process.State == ProcessState.Started)
                    process.Stop();
            }
        }

        /// <summary>
        /// Traces every process that is added or removed.
        /// </summary>
        private class ProcessCollection : Collection<KernelProcess> {
            protected override void InsertItem(int index, KernelProcess item) {
                base.InsertItem(index, item);
                Diag.Utility.Trace(TraceEventType.Information, 0, item, null, Resources.TraceProcessAdded);
            }

            protected override void RemoveItem(int index) {
                KernelProcess item = this[index];
                base.RemoveItem(index);
                Diag.Utility.Trace(TraceEventType.Information, 0, item, null, Resources.TraceProcessRemoved);
            }

            protected override void ClearItems() {
                while (Count > 0)
                    RemoveItem(Count - 1);
            }
        }
    }
}
