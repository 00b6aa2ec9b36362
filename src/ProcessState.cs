namespace Nordetra.Kernel {
    /// <summary>
    /// Lifecycle states. Restart handlers act only while the state is Started.
    /// </summary>
    public enum ProcessState {
        /// <summary>
        /// The process has been stopped, or has never been started.
        /// </summary>
        Stopped,
        /// <summary>
        /// The process object is currently in the midst of starting the process.
        /// </summary>
        Starting,
        /// <summary>
        /// The process has successfully finished the starting sequence.
        /// </summary>
        Started,
        /// <summary>
        /// The process is currently stopping the process.
        /// </summary>
        Stopping,
        /// <summary>
        /// The process has stopped without the program requesting the process stop.
        /// </summary>
        Crashed
    }
}
