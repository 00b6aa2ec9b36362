/*
 * Runs a GroupedKernelProcess inside a separate AppDomain and restarts it when that domain unloads
 * while this process is still Started. Start resets the restart budget, creates the domain, builds
 * a DomainRunner there through a remoting proxy and polls it until the worker reports Started.
 * Stop asks the worker to shut down through a ProcessControllerClient keyed by Id, waits for the
 * unload flag, and unloads the domain itself if the flag never rises. The flag _domainUnloaded is
 * shared by the unload handler, the start failure path and the stop wait.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Diagnostics;
using System.Threading;

namespace Nordetra.Kernel
{
    public class AppDomainIsolatedGroupedKernelProcess : KernelProcess
    {
        private const int maxProcessExitWaitMs = 15000;
        private AppDomain _appDomain;
        /// <summary>
        /// Cap on automatic restarts per start; with 5, the sixth unexpected unload is only logged.
        /// </summary>
        private int maxRestarts = 5;
        private int _restartCount;
        /// <summary>
        /// A 0/1 flag kept as a long so Interlocked.Read can be used on it; 1 means the current
        /// worker domain has unloaded.
        /// </summary>
        private long _domainUnloaded;
        private DomainRunner _appDomainRunner;

        public AppDomainIsolatedGroupedKernelProcess(IKernelProcessProvider provider) {
            Provider = provider;
        }

        public AppDomainIsolatedGroupedKernelProcess(Guid id, IKernelProcessProvider provider)
            : base(id) {
            Provider = provider;
        }

        public IKernelProcessProvider Provider {
            get;
            private set;
        }

       

        protected override void OnStart() {
            _restartCount = 0;
            base.OnStart();
            startProcess();
        }

        protected override void OnStop() {
            stopProcess();
            base.OnStop();
        }

       

        public int MaxRestarts {
            get { return maxRestarts; }
            set { maxRestarts = value; }
        }

        /// <summary>
        /// Lives in the worker domain, and the host holds only a proxy to it because it derives
        /// from MarshalByRefObject. Initialize must run before Start, Stop or IsStarted, which all
        /// use the worker it creates.
        /// </summary>
        public class DomainRunner : MarshalByRefObject {
            private GroupedKernelProcess _workerProcess;

            public DomainRunner() {
                
            }
            /// <summary>
            /// Returning null gives the proxy an unlimited lease, so it does not expire while the
            /// host waits between calls.
            /// </summary>
            public override object InitializeLifetimeService() {
                return null;
            }

            /// <summary>
            /// The provider crosses the domain boundary here, so it has to be serializable or
            /// marshal by reference.
            /// </summary>
            public void Initialize(Guid id, IKernelProcessProvider provider) {

                _workerProcess = new GroupedKernelProcess(id, provider);
                
            }

            public void Start() {
                _workerProcess.Start();
            }

            public void Stop() {
                _workerProcess.Stop();
            }

            public bool IsStarted {
                get { return _workerProcess.State == ProcessState.Started; }
            }

           
        }

        private void stopProcess() {

            // Null until a domain has been created, so stopping a process that was never started
            // does nothing.
            if (_appDomain != null) {
                ProcessControllerClient client = new ProcessControllerClient(this.Id.ToString());
                bool shutdownStatus = client.Shutdown();
                
                // Now wait up to 30 seconds until process ends
                int i = 0;
                if (shutdownStatus) {
                    // Polls once a second, up to 30 times, and only when the shutdown request
                    // reported success.
                    for (; Interlocked.Read(ref _domainUnloaded) == 0 && i < 30; i++) {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                // Reached when the shutdown request failed or the wait ran out; the domain is then
                // unloaded from here.
                if (_domainUnloaded == 0) {
                    Diag.Utility.Trace(TraceEventType.Error, 208, null, null, "Timeout waiting for domain kill.");
                    AppDomain.Unload(_appDomain);
                }
            }
        }
        
        private void startProcess() {
            AppDomainSetup ads = new AppDomainSetup();
            // The worker domain gets the same base directory so it can load this assembly to build
            // DomainRunner.
            ads.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            
            // Cleared before the new domain exists, so stopProcess waits on this domain and not on
            // an earlier one.
            Interlocked.Exchange(ref _domainUnloaded, 0);
            _appDomain = AppDomain.CreateDomain("Worker Domain " + this.Id, null, ads);
            
            try {
                _appDomainRunner = (DomainRunner)_appDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(DomainRunner).FullName);
                _appDomainRunner.Initialize(this.Id, this.Provider);
                _appDomainRunner.Start();
            } catch {
                // No unload handler is attached yet, so the flag is set here for stopProcess.
                Interlocked.Exchange(ref _domainUnloaded, 1);
                AppDomain.Unload(_appDomain);
                throw;
            }
                         
            // The handler is attached only after the worker starts, so a failed start throws
            // without entering the restart path.
            attachEvents(_appDomain);

            int i = 0;
            // Checks the worker once a second for about 30 seconds; if it never reports Started,
            // stopProcess runs.
            for (; i < 30; i++) {
                System.Threading.Thread.Sleep(1000);
                if (_appDomainRunner.IsStarted) {
                    break;
                }
            }

            if (!_appDomainRunner.IsStarted) {
                Diag.Utility.Trace(TraceEventType.Error, 208, null, null, "Process failed to start");
                stopProcess();
            }
        }

        private void attachEvents(AppDomain appDomain) {
            appDomain.DomainUnload += appDomain_DomainUnload;
        }

        private void appDomain_DomainUnload(object sender, EventArgs e) {
            Interlocked.Exchange(ref _domainUnloaded, 1);

            // Only an unload while Started leads to a restart. OnStart resets the count, so each
            // start gets a fresh budget of MaxRestarts.
            if (State == ProcessState.Started) {
                if (_restartCount < maxRestarts) {
                    Diag.Utility.Trace(TraceEventType.Warning, 208, null, null, "Restarting process due to termination");

                    // The count rises before the restart, so a domain that dies again while the
                    // restart is still waiting is counted too.
                    Interlocked.Increment(ref _restartCount);

                    // Restart process
                    startProcess();
                } else {
                    Diag.Utility.Trace(TraceEventType.Error, 208, null, null, "Max restart attempts reached for process.");
                }
            }
        }
    }
}
