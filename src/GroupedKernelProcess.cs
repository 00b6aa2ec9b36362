using System;

namespace Nordetra.Kernel
{
    /// <summary>
    /// Hosts the processes produced by a provider inside one KernelHost.
    /// </summary>
    public class GroupedKernelProcess : ProcessObject
    {
        private KernelHost _processKernel = new KernelHost();
        
        public GroupedKernelProcess(Guid id, IKernelProcessProvider provider)
        {
            Id = id;
            Provider = provider;
        }

        public Guid Id {
            get;
            private set;
        }

        public IKernelProcessProvider Provider {
            get;
            private set;
        }

        protected override void OnStart()
        {
            // CreateProcesses is called on each start, and the children it returns replace the
            // previous ones in the host before the host starts.
            _processKernel.Processes.Clear();
            foreach (KernelProcess child in Provider.CreateProcesses())
                _processKernel.Processes.Add(child);

            _processKernel.Start();
        }

        protected override void OnStop()
        {
            _processKernel.Stop();
        }

        public KernelHost ProcessKernel {
            get { return _processKernel; }
        }
    }
}
