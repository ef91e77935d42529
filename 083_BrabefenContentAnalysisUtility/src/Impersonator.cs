using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Brabefen.ContentAnalysis.Utility
{
    /// <summary>
    /// Impersonate another user
    /// </summary>
    public class Impersonator : IDisposable
    {
        private WindowsImpersonationContext _wic;

        /// <summary>
        /// Constructor to set username, domainName and password for impersonate
        /// </summary>
        public Impersonator(string userName, string domainName, string password, LogonType logonType, LogonProvider logonProvider)
        {
            Impersonate(userName, domainName, password, logonType, logonProvider);
        }

        /// <summary>
        /// Constructor to set username, domainName and password for impersonate
        /// </summary>
        public Impersonator(string userName, string domainName, string password)
        {
            Impersonate(userName, domainName, password);
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Impersonator()
        {

        }

        /// <summary>
        /// Dispose Impersonation object
        /// </summary>
        public void Dispose()
        {
            UndoImpersonation();
        }

        /// <summary>
        /// Impersonate to another account
        /// </summary>
        /// <param name="userName">user name</param>
        /// <param name="domainName">domain name</param>
        /// <param name="password">password</param>
        public void Impersonate(string userName, string domainName, string password)
        {
            Impersonate(userName, domainName, password, LogonType.Logon32LogonInteractive, LogonProvider.Logon32ProviderDefault);
        }

        /// <summary>
        /// Impersonate to another account
        /// </summary>
        /// <param name="userName">user name</param>
        /// <param name="domainName">domain name</param>
        /// <param name="password">password</param>
        /// <param name="logonType">logon type</param>
        /// <param name="logonProvider">logon provider</param>
        public void Impersonate(string userName, string domainName, string password, LogonType logonType, LogonProvider logonProvider)
        {
            UndoImpersonation();

            var handle = IntPtr.Zero;
            var dupToken = IntPtr.Zero;
            try
            {
                _wic = WindowsIdentity.Impersonate(IntPtr.Zero);

                if (Win32NativeMethods.LogonUser(userName, domainName, password, (int)logonType, (int)logonProvider, ref handle) != 0)
                {
                    const int securityImpersonation = 2;
                    if (Win32NativeMethods.DuplicateToken(handle, securityImpersonation, ref dupToken) != 0)
                    {
                        using (var identityForImpersonate = new WindowsIdentity(dupToken))
                        {
                            identityForImpersonate.Impersonate();
                        }
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch
            {
                UndoImpersonation();
                throw;
            }

            finally
            {
                if (!handle.Equals(IntPtr.Zero))
                {
                    Win32NativeMethods.CloseHandle(handle);
                }
                if (!dupToken.Equals(IntPtr.Zero))
                {
                    Win32NativeMethods.CloseHandle(dupToken);
                }
            }
        }

        /// <summary>
        /// Undo impersonation
        /// </summary>
        public void UndoImpersonation()
        {
            if (_wic != null)
            {
                _wic.Undo();
            }
            _wic = null;
        }
    }
}
