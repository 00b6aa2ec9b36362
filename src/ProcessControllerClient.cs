using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Nordetra.Kernel
{
    /// <summary>
    /// Client of the control channel of the worker with a given controller id. Its calls never
    /// throw: a call that does not go through answers false.
    /// </summary>
    public class ProcessControllerClient
    {
        private static readonly TimeSpan callTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan attemptTimeout = TimeSpan.FromSeconds(2);
        private readonly string _controllerId;

        public ProcessControllerClient(string controllerId) {
            _controllerId = controllerId;
        }

        /// <summary>
        /// True when the worker answers a Ping.
        /// </summary>
        public bool IsOnline() {
            return call(service => service.Ping());
        }

        /// <summary>
        /// True when the worker took the shutdown request.
        /// </summary>
        public bool Shutdown() {
            return call(service => service.Shutdown());
        }

        /// <summary>
        /// The binding of the control channel, shared by this client and the worker that serves
        /// it. TCP on localhost, since Mono has no named-pipe binding.
        /// </summary>
        public static NetTcpBinding CreateBinding() {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.OpenTimeout = callTimeout;
            binding.SendTimeout = callTimeout;
            binding.ReceiveTimeout = callTimeout;
            binding.CloseTimeout = callTimeout;
            return binding;
        }

        /// <summary>
        /// The address of a controller id. Its port is derived from the id, so workers with
        /// different ids can listen at the same time, and lies below the ports that the system
        /// hands to outgoing connections.
        /// </summary>
        public static Uri GetAddress(string controllerId) {
            int hash = 17;
            foreach (char c in controllerId)
                hash = unchecked(hash * 31 + c);
            int port = 20000 + (hash & int.MaxValue) % 12000;
            return new Uri(string.Format("net.tcp://127.0.0.1:{0}/{1}/", port, Uri.EscapeDataString(controllerId)));
        }

        /// <summary>
        /// Mono's host now and then resets a connection, or accepts one and never reads from it,
        /// so a call that fails or gets no answer in time is tried again on a new connection.
        /// </summary>
        private bool call(Action<IProcessControllerService> operation) {
            for (int attempt = 0; attempt < 3; attempt++) {
                ChannelFactory<IProcessControllerService> factory = new ChannelFactory<IProcessControllerService>(CreateBinding(), new EndpointAddress(GetAddress(_controllerId)));
                Task<bool> task = Task.Run(() => {
                    try {
                        operation(factory.CreateChannel());
                    } catch (Exception) {
                        factory.Abort();
                        return false;
                    }
                    try {
                        factory.Close();
                    } catch (Exception) {
                        // The answer counts even when the worker has closed its side already.
                        factory.Abort();
                    }
                    return true;
                });
                if (task.Wait(attemptTimeout) && task.Result)
                    return true;
                factory.Abort();
            }
            return false;
        }
    }
}
