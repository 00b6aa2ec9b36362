using System;
using System.Diagnostics;

namespace Nordetra.Kernel
{
    /// <summary>
    /// Lifecycle of everything the kernel starts: Stopped -> Starting -> Started on Start, Started
    /// -> Stopping -> Stopped on Stop. A start or stop that throws leaves the object Crashed, from
    /// where it can be started again.
    /// </summary>
    public abstract class ProcessObject : MarshalByRefObject
    {
        private volatile ProcessState _state = ProcessState.Stopped;

        public ProcessState State {
            get { return _state; }
        }

        public override object InitializeLifetimeService() {
            // Other domains hold delegates to this object, so its lease never expires.
            return null;
        }

        public void Start() {
            if (_state != ProcessState.Stopped && _state != ProcessState.Crashed)
                throw cannotTransition(ProcessState.Starting);

            changeState(ProcessState.Starting, Resources.TraceProcessStarting);
            run(OnStart);
            changeState(ProcessState.Started, Resources.TraceProcessStarted);
        }

        public void Stop() {
            if (_state != ProcessState.Started)
                throw cannotTransition(ProcessState.Stopping);

            changeState(ProcessState.Stopping, Resources.TraceProcessStopping);
            run(OnStop);
            changeState(ProcessState.Stopped, Resources.TraceProcessStopped);
        }

        protected virtual void OnStart() {
        }

        protected virtual void OnStop() {
        }

        private void run(Action step) {
            try {
                step();
            } catch (Exception ex) {
                _state = ProcessState.Crashed;
                Diag.Utility.Trace(TraceEventType.Error, 0, this, ex, Resources.TraceProcessCrashed);
                throw;
            }
        }

        private void changeState(ProcessState state, string trace) {
            _state = state;
            Diag.Utility.Trace(TraceEventType.Information, 0, this, null, trace);
        }

        private KernelException cannotTransition(ProcessState wanted) {
            return new KernelException(string.Format(Resources.ExceptionCannotTransitionProcessState, _state, wanted, this));
        }
    }
}
