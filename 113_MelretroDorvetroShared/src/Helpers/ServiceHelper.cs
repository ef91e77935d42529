/*
 * Starts, stops, queries and waits on Windows services on a given machine through
 * ServiceController, optionally under impersonation. When credentials are given, each public
 * method obtains an identity from AuthenticationHelper and impersonates it before creating the
 * controller. In finally it undoes the impersonation and disposes the context and the identity, so
 * the calling thread returns to its own identity even if the service call throws. Status reads go
 * through a private helper that runs the read asynchronously and gives up after a timeout; before
 * that, the host name is passed through SQL alias resolution.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using System.Linq;
using System.Threading;

using TracerX;

namespace Melretro.Dorvetro.Shared.Helpers
{
    /// <summary>
    /// Helper for service control
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Start a service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="hostname">Machine name</param>
        /// <param name="impersationCredentials">Impersonation credentials</param>
        public static void StartService(string serviceName, string hostname, AuthToken impersationCredentials)
        {
            WindowsIdentity _identity = null;
            WindowsImpersonationContext _impersonatedContext = null;
            try
            {
                // With null credentials the service call runs under the current thread's identity
                // and nothing is impersonated.
                if (impersationCredentials != null)
                {
                    _identity = AuthenticationHelper.GetCurrentIdentity(impersationCredentials.Username, impersationCredentials.Password);
                    _impersonatedContext = _identity.Impersonate();
                }
                Logger.Instance.Verbose(string.Format("Attempting to start service '{0}' on '{1}'.", serviceName, hostname));
                using (ServiceController controller = new ServiceController(serviceName, hostname))
                {
                    // Start only sends the start request and returns without waiting for the
                    // Running state; callers that need that state can follow with
                    // WaitForServiceStatus.
                    controller.Start();
                }
            }
            finally
            {
                // The context is undone before the identity it was created from is disposed.
                if (_impersonatedContext != null)
                {
                    _impersonatedContext.Undo();
                    _impersonatedContext.Dispose();
                }
                if (_identity != null)
                {
                    _identity.Dispose();
                }
            }
        }

        /// <summary>
        /// Stop a service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="hostname">Machine name</param>
        /// <param name="impersationCredentials">Impersonation credentials</param>
        public static void StopService(string serviceName, string hostname, AuthToken impersationCredentials)
        {
            WindowsIdentity _identity = null;
            WindowsImpersonationContext _impersonatedContext = null;
            try
            {
                if (impersationCredentials != null)
                {
                    _identity = AuthenticationHelper.GetCurrentIdentity(impersationCredentials.Username, impersationCredentials.Password);
                    _impersonatedContext = _identity.Impersonate();
                }
                Logger.Instance.Verbose(string.Format("Attempting to stop service '{0}' on '{1}'.", serviceName, hostname));
                using (ServiceController controller = new ServiceController(serviceName, hostname))
                {
                    // Like Start, Stop returns once the request is sent, not when the service has
                    // stopped.
                    controller.Stop();
                }
            }
            finally
            {
                if (_impersonatedContext != null)
                {
                    _impersonatedContext.Undo();
                    _impersonatedContext.Dispose();
                }
                if (_identity != null)
                {
                    _identity.Dispose();
                }
            }
        }

        /// <summary>
        /// Retrieves service status
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="hostname">Machine name</param>
        /// <param name="impersationCredentials">Impersonation credentials</param>
        /// <param name="timeoutSeconds">Operation timeout</param>
        /// <returns>Service Status</returns>
        public static ServiceControllerStatus GetServiceStatus(string serviceName, string hostname, AuthToken impersationCredentials, int timeoutSeconds)
        {
            WindowsIdentity _identity = null;
            WindowsImpersonationContext _impersonatedContext = null;
            try
            {
                if (impersationCredentials != null)
                {
                    _identity = AuthenticationHelper.GetCurrentIdentity(impersationCredentials.Username, impersationCredentials.Password);
                    _impersonatedContext = _identity.Impersonate();
                }
                // The host name may be a SQL alias; when resolution yields null or empty, the name
                // is used as given, otherwise the resolved name is used.
                string effectiveHostname = SharedHelper.ResolveSqlAlias(hostname);
                effectiveHostname = string.IsNullOrEmpty(effectiveHostname) ? hostname : effectiveHostname;

                using (ServiceController controller = new ServiceController(serviceName, effectiveHostname))
                {
                    // The using block disposes the controller after RetrieveServiceStatus returns
                    // or throws.
                    return RetrieveServiceStatus(controller, timeoutSeconds);
                }
            }
            finally
            {
                if (_impersonatedContext != null)
                {
                    _impersonatedContext.Undo();
                    _impersonatedContext.Dispose();
                }
                if (_identity != null)
                {
                    _identity.Dispose();
                }
            }
        }

        /// <summary>
        /// Wait until service reaches the specified status
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="hostname">Machine name</param>
        /// <param name="status">Wait until this status is reached</param>
        /// <param name="waitForTimeout">If this timeout is reached it will return anyway</param>
        /// <param name="impersationCredentials">Impersonation credentials</param>
        /// <returns>If operation is successful</returns>
        public static bool WaitForServiceStatus(string serviceName, string hostname, ServiceControllerStatus status, TimeSpan waitForTimeout, AuthToken impersationCredentials)
        {
            WindowsIdentity _identity = null;
            WindowsImpersonationContext _impersonatedContext = null;
            try
            {
                if (impersationCredentials != null)
                {
                    _identity = AuthenticationHelper.GetCurrentIdentity(impersationCredentials.Username, impersationCredentials.Password);
                    _impersonatedContext = _identity.Impersonate();
                }

                using (ServiceController controller = new ServiceController(serviceName, hostname))
                {
                    // This throws System.ServiceProcess.TimeoutException if the status is not
                    // reached within waitForTimeout, and the catch below turns that into false.
                    controller.WaitForStatus(status, waitForTimeout);
                    return true;
                }
            }
            catch(System.ServiceProcess.TimeoutException)
            {
                // Only a timeout yields false; any other exception propagates to the caller.
                return false;
            }
            finally
            {
                if (_impersonatedContext != null)
                {
                    _impersonatedContext.Undo();
                    _impersonatedContext.Dispose();
                }
                if (_identity != null)
                {
                    _identity.Dispose();
                }
            }
        }

        /// <summary>
        /// Retrieves service status
        /// </summary>
        /// <param name="service">Service instance</param>
        /// <remarks>
        /// This method was added because of the issues when retrieving the Status of the service.
        /// </remarks>
        /// <param name="timeoutSeconds">Timeout for the operation</param>
        /// <returns>
        /// The status of the service
        /// </returns>
        private static ServiceControllerStatus RetrieveServiceStatus(ServiceController service, int timeoutSeconds)
        {
            // The initial Stopped is never returned: the method either returns the value read from
            // the service or throws.
            ServiceControllerStatus _status = ServiceControllerStatus.Stopped;
            Exception _exception = null;
            // The Status read is wrapped so that any exception it raises is captured in _exception
            // instead of escaping on the pool thread.
            Action _invoker = () =>
                                  {
                                      try
                                      {
                                          _status = service.Status;
                                      }
                                      catch (Exception ex)
                                      {
                                          _exception = ex;
                                      }
                                  };

            // BeginInvoke runs the read on a thread-pool thread so that this thread can limit how
            // long it waits.
            IAsyncResult _async = _invoker.BeginInvoke(null, null);
            // The timeout is converted to milliseconds, so 30 seconds waits 30000 ms, and 0 checks
            // once without waiting.
            if (_async.AsyncWaitHandle.WaitOne(timeoutSeconds * 1000))
            {
                // EndInvoke is required after BeginInvoke to complete the call and release its
                // resources.
                _invoker.EndInvoke(_async);
                _async.AsyncWaitHandle.Close();
            }
            else
            {
                // On timeout the read may still be running, so a one-shot wait with an infinite
                // timeout calls EndInvoke and closes the handle whenever the read finishes; the
                // exception below is thrown without waiting for that.
                ThreadPool.RegisterWaitForSingleObject(_async.AsyncWaitHandle, (state, timedOut) =>
                    {
                        _invoker.EndInvoke(_async);
                        _async.AsyncWaitHandle.Close();
                    }, null, Timeout.Infinite, true);
                throw new PBException(string.Format("Couldn't retrieve service status from server {0} with a timeout of {1} seconds.", service.MachineName, timeoutSeconds));
            }

            // A failed read is rethrown as a PBException that carries the original message, with
            // the original exception as its inner exception.
            if (_exception != null)
                throw new PBException(_exception.Message, _exception);

            return _status;
        }
    } // class
} // namespace
