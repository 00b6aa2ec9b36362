using System;

namespace Nordetra.Kernel
{
    /// <summary>
    /// A work unit of the kernel, as an IKernelProcessProvider creates it, and the base of the
    /// hosts that isolate a group of them.
    /// </summary>
    public abstract class KernelProcess : ProcessObject
    {
        protected KernelProcess()
            : this(Guid.NewGuid()) {
        }

        protected KernelProcess(Guid id) {
            Id = id;
        }

        public Guid Id {
            get;
            private set;
        }
    }
}
