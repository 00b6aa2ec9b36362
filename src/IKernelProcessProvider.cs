/*
 * Supplies the child processes a GroupedKernelProcess hosts on each start.
 */
using System.Collections.Generic;

namespace Nordetra.Kernel {
    public interface IKernelProcessProvider {

        IEnumerable<KernelProcess> CreateProcesses();

    }


}
