/*
 * Remote operations a worker exposes so its parent can query, probe and stop it.
 */
using System.ServiceModel;

namespace Nordetra.Kernel {
    [ServiceContract]
    public interface IProcessControllerService {

        [OperationContract]
        int GetProcessId();

        [OperationContract]
        void Ping();

        [OperationContract]
        void Shutdown();
    }

}
