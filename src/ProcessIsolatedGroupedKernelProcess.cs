/*
 * Runs grouped kernel work in a separate worker executable, nesb-wp.exe beside this assembly,
 * under a configurable Windows account, and restarts it when it exits while this process is still
 * Started. Start resets the restart budget, launches the worker through ProcessCreation with the
 * parent PID and Id as arguments, and polls a ProcessControllerClient keyed by Id until the worker
 * is online. Stop sends a shutdown request, waits up to maxProcessExitWaitMs and kills the worker
 * if it is still running.
 */
using System;
using System.Text;
using System.Reflection;
using System.Security.Permissions;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace Nordetra.Kernel
{
    public class ProcessIsolatedGroupedKernelProcess : KernelProcess
    {
        public ProcessIsolatedGroupedKernelProcess() {
            setAccountDefaults();
        }

        public ProcessIsolatedGroupedKernelProcess(Guid id)
            : base(id) {
            setAccountDefaults();
        }
       
        

        /// <summary>
        /// Without SetLogin, the worker runs as NT AUTHORITY\NETWORK SERVICE with an empty
        /// password.
        /// </summary>
        private void setAccountDefaults() {
            UserName = "NETWORK SERVICE";
            Password = "";
            Domain = "NT AUTHORITY";
        }

        /// <summary>
        /// Only stores the credentials and raises LoginChanged; a running worker keeps its account
        /// until it is started again.
        /// </summary>
        public void SetLogin(string domain, string userName, string password) {
            Domain = domain;
            UserName = userName;
            Password = password;
            if (LoginChanged != null)
                LoginChanged(this, EventArgs.Empty);
        }

        [DefaultValue("NETWORK SERVICE")]
        public string UserName {
            get;
            private set;
        }

        public string Password {
            get;
            private set;
        }

        [DefaultValue("NT AUTHORITY")]
        public string Domain {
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

        public event EventHandler LoginChanged;

        private int maxRestarts = 5;

        /// <summary>
        /// Restarts allowed per start, compared with the count that OnStart resets; with 5, the
        /// sixth exit is only logged.
        /// </summary>
        public int MaxRestarts {
            get { return maxRestarts; }
            set {
                maxRestarts = value;
            }
        }

        private const int maxProcessExitWaitMs = 15000;
        private Process _process;
        private int _restartCount;
        private static readonly string _workerProcessLauncher = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "nesb-wp.exe");

        private void stopProcess() {
            // Does nothing if the worker has already exited.
            if (_process.HasExited == false) {
                ProcessControllerClient client = new ProcessControllerClient(this.Id.ToString());
                client.Shutdown();
                // Waits at most 15 seconds after the shutdown request before killing the worker.
                if (_process.WaitForExit(maxProcessExitWaitMs) == false) {
                    Diag.Utility.Trace(TraceEventType.Error, 209, null, null, "Timeout waiting for process start. Killing process.");
                    _process.Kill();
                }
            }
        }

        private void startProcess()
        {
            _process = ProcessCreation.CreateServiceProcess(
                Domain,
                UserName,
                Password,
                _workerProcessLauncher,
                getWorkerProcessArgs(Id.ToString()));

            attachEvents(_process);

            // Now wait up to 30 seconds until process comes online
            ProcessControllerClient client = new ProcessControllerClient(this.Id.ToString());

            // Polls once a second for up to 30 seconds, then asks once more before deciding the
            // start failed.
            int i = 0;
            for (; i < 30; i++) {
                System.Threading.Thread.Sleep(1000);
                if (client.IsOnline()) {
                    break;
                }
            }

            if (!client.IsOnline()) {
                Diag.Utility.Trace(TraceEventType.Warning, 209, null, null, "Process failed to start");
                stopProcess();
            }
        }

        /// <summary>
        /// Exited is raised on a thread-pool thread here because no SynchronizingObject is set, so
        /// a restart and its wait of up to 30 seconds run on that thread.
        /// </summary>
        private void processExited(object sender, EventArgs e) {

            if (State == ProcessState.Started) {
                    if (_restartCount < maxRestarts) {
                        Diag.Utility.Trace(TraceEventType.Warning, 209, null, null, "Restarting process due to termination");

                        // Counted before the restart, so a worker that dies during its wait counts.
                        Interlocked.Increment(ref _restartCount);

                        // Restart process
                        startProcess();
                    } else {
                        Diag.Utility.Trace(TraceEventType.Error, 209, null, null, "Max restart attempts reached for process.");
                    }
                }
        }

        private void attachEvents(Process process) {
            // Without this, Exited is never raised and a crashed worker would not be restarted.
            process.EnableRaisingEvents = true;
            process.Exited += processExited;
        }

        /// <summary>
        /// Writes out the specified arguments to a string.
        /// </summary>
        private static string toArgs(string[] args)
        {
            // Joins the items with commas and no spaces: {"a", "b"} gives "a,b".
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < args.Length; ++i)
            {
                if (i > 0)
                    sb.Append(",");
                sb.Append(args[i]);
            }
            return sb.ToString();
        }

        private static string getWorkerProcessArgs(string controllerId) {
            // For parent PID 4120 the result is /parentPID=4120 /controllerId= followed by the
            // given Id, the same Id the controller client uses to reach the worker.
            return string.Format("/parentPID={0} /controllerId={1}",
                                 Process.GetCurrentProcess().Id,
                                 controllerId);
        }
    }
}
