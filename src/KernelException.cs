/*
 * Exception type for kernel errors, with the standard constructors, including the serialization
 * one that [Serializable] types need to cross AppDomain boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace Nordetra.Kernel {
    [Serializable]
    public class KernelException : Exception {
        public KernelException() {
            
        }

        public KernelException(string message) : base(message) {
            
        }

        public KernelException(string message, Exception inner) : base(message, inner) {
            
        }

        protected KernelException(SerializationInfo info, StreamingContext context) : base(info, context) {
            
        }
    }
}
