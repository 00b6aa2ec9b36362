using System;
using System.Diagnostics;

namespace Nordetra.Kernel.Diag
{
    /// <summary>
    /// Writes the kernel's traces to the TraceSource "Nordetra.Kernel", which a program's
    /// app.config can switch on and route to its listeners.
    /// </summary>
    internal static class Utility
    {
        private static readonly TraceSource _source = new TraceSource("Nordetra.Kernel");

        /// <summary>
        /// The message follows the source, so " Process Started" reads as "{source} Process
        /// Started"; an exception is written after it.
        /// </summary>
        public static void Trace(TraceEventType eventType, int id, object source, Exception exception, string message) {
            if (source != null)
                message = source + message;
            if (exception != null)
                message += Environment.NewLine + exception;
            _source.TraceEvent(eventType, id, message);
        }
    }
}
