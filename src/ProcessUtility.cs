/*
 * Declares the Win32 structures, constants and advapi32/kernel32 imports that ProcessCreation uses
 * to log on an account, duplicate its token and start a process as that user. The structs use
 * sequential layout so they marshal in the field order the native functions expect, and each
 * import sets SetLastError so callers can read the failure code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Nordetra.Kernel
{
    internal class ProcessUtility
    {
        #region Constants
        
        public const int GENERIC_ALL_ACCESS = 0x10000000;
        
        #endregion

        #region Structs

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            /// <summary>
            /// Filled by CreateProcessAsUser; both handles belong to the caller, which must close
            /// them.
            /// </summary>
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessID;
            public int dwThreadID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must hold the struct size, which is set through Marshal.SizeOf before use.
            /// </summary>
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// ANSI here matches the CharSet.Ansi import of CreateProcessAsUser, so these string fields
        /// marshal the same way as its string arguments.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct STARTUPINFO
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of the struct before the call.
            /// </summary>
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        #endregion

        #region Enums

        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        public enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation = 2
        }

        /// <summary>
        /// Members without values follow the previous one: Network 3, Batch 4, Service 5, and
        /// NewCredentials 9 after NetworkCleartext 8.
        /// </summary>
        public enum LogonTypes : uint
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            NetworkCleartext = 8,
            NewCredentials
        }

        public enum LogonProviders : uint
        {
            /// <summary>
            /// Likewise, WinNT35 is 1, WinNT40 is 2 and WinNT50 is 3.
            /// </summary>
            Default = 0,
            WinNT35,
            WinNT40,
            WinNT50
        }

        #endregion

        #region Methods

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// No CharSet is given, so the strings marshal as ANSI, the C# default.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string principal, string authority, string password, LogonTypes logonType, LogonProviders logonProvider, out IntPtr token);

        /// <summary>
        /// CharSet.Ansi makes the runtime bind the ANSI form of the function and marshal its
        /// strings as ANSI.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandle, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);
        
        /// <summary>
        /// ImpersonationLevel and dwTokenType take the int values of the enums above.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, int ImpersonationLevel, int dwTokenType, ref IntPtr phNewToken);
        #endregion
    }
}
