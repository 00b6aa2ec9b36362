/*
 * Starts an executable under a logged-on Windows account and returns a Process for it. The
 * built-in account overload maps the enum to an NT AUTHORITY account name and forwards to the
 * credential overload. That overload logs on with the service logon type, checks that the file
 * exists and hands the token to CreateProcess. CreateProcess turns the logon token into a primary
 * token, launches the executable as that user, and closes the native handles it obtained before
 * returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics;
using System.Security.Principal;
using System.Security;
using System.ComponentModel;

namespace Nordetra.Kernel
{
    internal class ProcessCreation
    {
        public static Process CreateServiceProcess(BuiltInUser user, string path, string arguments)
        {
            string sysUser;

            // None, or any value not listed, reaches the default branch and throws
            // NotSupportedException.
            switch (user)
            {
                case BuiltInUser.LocalService:
                    sysUser = "LOCAL SERVICE";
                    break;
                case BuiltInUser.NetworkService:
                    sysUser = "NETWORK SERVICE";
                    break;
                case BuiltInUser.System:
                    sysUser = "SYSTEM";
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Built-in service accounts are logged on with an empty password.
            return CreateServiceProcess("NT AUTHORITY", sysUser, "", path, arguments);
        }

        public static Process CreateServiceProcess(string domain, string username, string password, string path, string arguments)
        {
            IntPtr hUser = IntPtr.Zero;
            try
            {
                // A failed logon becomes a Win32Exception built from the last error, which the
                // SetLastError import preserves.
                bool isSucceeded = ProcessUtility.LogonUser(username, domain, password, ProcessUtility.LogonTypes.Service, ProcessUtility.LogonProviders.Default, out hUser);
                if (!isSucceeded)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err);
                }

                // Make sure the executable exists to prevent ambiguous process start failure.
                if (!File.Exists(path))
                    throw new FileNotFoundException(String.Format("An executable was not found at: {0}", path));

                return CreateProcess(hUser, path, arguments);
            }
            finally
            {
                // Runs on every exit, including the exceptions above, so the logon token is closed
                // whether or not the process started.
                ProcessUtility.CloseHandle(hUser);
            }
        }

        private static Process CreateProcess(IntPtr hToken, string path, string args)
        {
            IntPtr hDupToken = IntPtr.Zero;

            ProcessUtility.PROCESS_INFORMATION procInfo = new ProcessUtility.PROCESS_INFORMATION();

            try
            {
                ProcessUtility.SECURITY_ATTRIBUTES tokenAttributes = new ProcessUtility.SECURITY_ATTRIBUTES();
                tokenAttributes.Length = Marshal.SizeOf(tokenAttributes);

                // CreateProcessAsUser needs a primary token, so the logon token is duplicated as
                // TokenPrimary with full access.
                bool isSucceeded = ProcessUtility.DuplicateTokenEx(hToken,
                    ProcessUtility.GENERIC_ALL_ACCESS,
                    ref tokenAttributes,
                    (int)ProcessUtility.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    (int)ProcessUtility.TOKEN_TYPE.TokenPrimary,
                    ref hDupToken);
                if (!isSucceeded)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err);
                }

                ProcessUtility.STARTUPINFO startInfo = new ProcessUtility.STARTUPINFO();
                startInfo.cb = Marshal.SizeOf(startInfo);
                startInfo.lpDesktop = string.Empty;

                // The command line begins with the bare file name so the child sees it as its
                // first argument; for nesb-wp.exe with args /a it is "nesb-wp.exe /a". The child
                // inherits no handles, gets no explicit environment block and starts in this
                // process's current directory.
                isSucceeded = ProcessUtility.CreateProcessAsUser(hDupToken, path, Path.GetFileName(path) + " " + args, ref tokenAttributes, ref tokenAttributes, false, 0, IntPtr.Zero, Environment.CurrentDirectory, ref startInfo, ref procInfo);
                if (!isSucceeded)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err);
                }

                // Simply create a process object. This is not ideal, as there is currently 
                // no public .NET API to create a process object from a process handle without
                // opening a new handle. A private constructor in Process() supports this.
                return Process.GetProcessById(procInfo.dwProcessID);
            }
            finally
            {
                // The returned Process opens its own handle, so the process and thread handles
                // from CreateProcessAsUser are closed here, along with the duplicated token.
                if (procInfo.hProcess != IntPtr.Zero)
                    ProcessUtility.CloseHandle(procInfo.hProcess);

                if (procInfo.hThread != IntPtr.Zero)
                    ProcessUtility.CloseHandle(procInfo.hThread);
                
                if (hDupToken != IntPtr.Zero)
                    ProcessUtility.CloseHandle(hDupToken);
            }
        }
    }
}
