/*
 * Connects clients to and hosts services over encrypted .NET Remoting TCP channels, failing over
 * across candidate URIs. The constructor registers one client channel, loads the "PublicNats"
 * section and starts a one-shot retry timer. Client lookups try each URI not marked as failed,
 * probing each proxy with a timed GetVersion call, and record URIs that fail in a lock-guarded
 * dictionary. The timer callback re-probes those URIs, removes the ones that answer and re-arms
 * itself, while RegisterService opens one server channel per port and publishes a type as
 * SingleCall under its interface's full name.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Threading;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using Melretro.Dorvetro.Shared.Service;

namespace Melretro.Dorvetro.Soa.Remoting
{
    public class RemotingBroker : ISoaProvider
    {
        /// <summary>
        /// Re-check failed URIs every minute
        /// </summary>
        private const int _TimerInterval = 60000;

        /// <summary>
        /// Defaults to 30 seconds
        /// </summary>
        private const int _DefaultConnectTimeout = 30;


        /// <summary>
        /// Created with an infinite period, so it fires once; TimerCallback re-arms it after every
        /// pass, which keeps passes from overlapping.
        /// </summary>
        private readonly Timer _FailedTimer;
        /// <summary>
        /// URIs that failed a probe, each with the type to re-probe it with; every read and write
        /// takes a lock on this dictionary, as both callers and the timer thread use it.
        /// </summary>
        private readonly Dictionary<Uri, Type> _FailedUris = new Dictionary<Uri, Type>();
        /// <summary>
        /// Filled by BuildNat from the "PublicNats" section's name/value pairs.
        /// </summary>
        private readonly Dictionary<string, string> _Nat = new Dictionary<string, string>();

        public RemotingBroker()
        {
            // With custom errors off, remoting passes full exception details to callers instead of
            // a generic message.
            if(RemotingConfiguration.CustomErrorsMode != CustomErrorsModes.Off)
            {
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }
            RegisterClientChannels();
            BuildNat();
            _FailedTimer = new Timer(TimerCallback, null, _TimerInterval, Timeout.Infinite);
        }

        #region ISoaProvider Members
        public T GetServiceInstance<T>(Uri[] uris) where T : IServiceBase
        {
            return GetServiceInstance<T>(uris, _DefaultConnectTimeout);
        }

        /// <summary>
        /// connectTimeout is in seconds and bounds each URI's probe separately, so with three URIs
        /// the call can wait up to three times that long.
        /// </summary>
        public T GetServiceInstance<T>(Uri[] uris, int connectTimeout) where T : IServiceBase
        {
            var bindingType = typeof (T);
            if(uris == null || uris.Length == 0)
            {
                throw new BrokerInstanceCreateException(
                    string.Format("Remoted type '{0}' could not be created. Uri array passed is empty.",
                                  bindingType.FullName));
            }

            IServiceBase instance = null;
            BrokerInstanceCreateException exceptionThrown = null;

            lock (_FailedUris)
            {
                // When every given URI is already marked failed the whole set is cleared, so the
                // filter below normally leaves URIs to try instead of failing without an attempt.
                if (Array.TrueForAll(uris, delegate(Uri _RequiredUri) {
                           return _FailedUris.ContainsKey(_RequiredUri);
                }))
                {
                    // if we have no more successful URIs, clear the slate.  Maybe our server has come back.
                    _FailedUris.Clear();
                }
            }

            Uri[] workingUris;

            lock (_FailedUris)
            {
                // Example: uris {A, B, C} with B marked failed gives workingUris {A, C}; B is
                // skipped until the timer clears it or all three are failed.
                workingUris = Array.FindAll(uris, delegate(Uri _RequiredUri)
                                                      {
                                                          return !_FailedUris.ContainsKey(_RequiredUri);
                                                      });
            }

            foreach (var uri in workingUris)
            {
                // We go through after each failure until we're attempted all URIs because our servers might have been offline and come back.

                try
                {
                    // if creation succeeds, break out of the foreach
                    instance = GetServiceInstance<T>(uri, connectTimeout);
                    // Reset so that a failure on an earlier URI is not rethrown after a later URI
                    // succeeds.
                    exceptionThrown = null;
                }
                catch (BrokerInstanceCreateException exception)
                {
                    lock (_FailedUris)
                    {
                        if (bindingType.IsGenericTypeDefinition)
                        {
                            _FailedUris[uri] = bindingType.GetGenericTypeDefinition();
                        }
                        else
                        {
                            _FailedUris[uri] = bindingType;
                        }
                    }
                    // Only the last URI's exception is kept and thrown if no URI succeeds.
                    exceptionThrown = exception;
                    continue;
                }

                // Reached only after a successful connect and probe, ending the failover loop.
                break;
            }
            if (exceptionThrown != null)
                throw exceptionThrown;

            return (T) instance;
        }

        public void RegisterService<T1, T2>(Uri uri)
            where T1 : ServiceBase
            where T2 : IServiceBase
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            var bindingType = typeof(T1);
            var interfaceType = typeof(T2);
            // One channel per port: a second service registered on the same port finds this name
            // and reuses the existing listener.
            var channelName = typeof(Broker).FullName + uri.Port;

            if (ChannelServices.GetChannel(channelName) == null)
            {
                IDictionary properties = new Hashtable(); // create the properties of the channel

                    IPAddress ipAddress;
                    // A bindTo address is set only when the host is an IP literal; a host name
                    // leaves the channel on its default binding.
                    if(IPAddress.TryParse(uri.Host, out ipAddress))
                    {
                        properties["bindTo"] = ipAddress.ToString();
                    }
                    properties["port"] = uri.Port;
                        
                    properties["name"] = channelName;
                    properties["secure"] = true;
                    properties["protectionLevel"] = ProtectionLevel.EncryptAndSign;
                    properties["impersonate"] = false;

                    try
                    {
                        // set up sink provider for server
                        var serverProvider =
                            new BinaryServerFormatterSinkProvider(
                                new Hashtable {{"includeVersions", "false"}, {"strictBinding", "false"}}, null);
                        // Low filter level limits which types the binary formatter will
                        // deserialize from incoming calls.
                        serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

                        // Introduce TCP channel 
                        RegisterSecureChannel(new TcpChannel(properties, null, serverProvider));
                    }
                    catch (SocketException exception)
                    {
                        throw new BrokerRegistrationException(string.Format(
                                    "Service {0} cannot be registered. There is already a listener configured on port {1}.",
                                    bindingType.FullName, uri.Port), exception);
                    }
            }

            // The object URI is the interface's full name, the same suffix the client appends to
            // the base URI, so both sides agree on the endpoint; SingleCall creates a new service
            // object for every call.
            RemotingConfiguration.RegisterWellKnownServiceType(bindingType, interfaceType.FullName, WellKnownObjectMode.SingleCall);
        }

        public void CleanUpRemoteChannel(IServiceBase service)
        {
        }
        #endregion

        #region Helpers

        private void BuildNat()
        {
            try
            {
                // A missing section yields null and leaves the map empty; a malformed
                // configuration is swallowed so construction still succeeds.
                var nat = ConfigurationManager.GetSection("PublicNats") as NameValueCollection;
                if(nat != null)
                {
                    foreach(string key in nat)
                    {
                        _Nat[key] = nat[key];
                    }
                }
            }
            catch (ConfigurationErrorsException)
            {
            }
        }

        private static T GetServiceInstance<T>(Uri uri, int connectTimeout) where T : IServiceBase
        {
            return (T)GetServiceInstance(uri, typeof(T), connectTimeout);
        }

        /// <summary>
        /// Connect only builds a proxy without any network traffic, so GetVersion is called to
        /// prove the server is reachable.
        /// </summary>
        private static IServiceBase GetServiceInstance(Uri uri, Type bindingType, int connectTimeout)
        {
            IServiceBase svc = null;
            var ourUriUsed = "";
            var errorMessages = "";
            try
            {
                var fcUri = string.Format("{0}{1}", uri, bindingType.FullName);
                ourUriUsed += fcUri + ";";
                svc = (IServiceBase)RemotingServices.Connect(bindingType, fcUri);

                var _Handle = new AutoResetEvent(false);

                Exception _Exception = null;
                var service = svc;
                // The probe runs on a pool thread so the wait below can stop waiting on it; after
                // a timeout the thread keeps running and its result is ignored.
                ThreadPool.QueueUserWorkItem(delegate {
                    try
                    {
                        service.GetVersion();
                    }
                    catch (Exception e)
                    {
                        _Exception = e;
                    }
                    finally
                    {
                        _Handle.Set();
                    }
                });

                if(!_Handle.WaitOne(TimeSpan.FromSeconds(connectTimeout), false))
                {
                    // A timeout is raised as a SocketException so the catch below turns it into
                    // the same create failure as a refused connection.
                    throw new SocketException((int)SocketError.TimedOut);
                }

                if(_Exception != null)
                {
                    throw _Exception;
                }
                
            }
            catch (Exception ex)
            {
                // Only remoting, reflection-invocation and socket errors count as an unreachable
                // service; any other exception propagates unchanged.
                if (ex is RemotingException || ex is TargetInvocationException || ex is SocketException)
                {
                    errorMessages += ex.GetBaseException().Message + ";";
                    svc = null;
                }
                else
                    throw;
            }
            // if we couldn't create the object, throw
            if (svc == null)
            {
                throw new BrokerInstanceCreateException(
                    string.Format(
                        "Remoted type '{0}' could not be created. Verify the following: " +
                            Environment.NewLine + "\tThere may not be a listener service running. " +
                            "\n\tThe remoting settings are incorrect. " +
                            "\n\tHost machine: {1}. \n\tUris attempted were: {2}. " +
                            "\n\tErrors occurred were: {3}",
                        bindingType.FullName, Environment.MachineName, ourUriUsed, errorMessages));
            }

            return svc;
        }

        private static void RegisterClientChannels()
        {
            // includeVersions and strictBinding false let types resolve without exact
            // assembly-version matching, the same settings the server channel uses.
            var sinkProvider = new BinaryClientFormatterSinkProvider(new Hashtable { { "includeVersions", "false" }, { "strictBinding", "false" } }, null);

            var properties = new Hashtable {
                                { "name", "EncryptedBinaryClient" }, 
                                { "socketCacheTimeout", "30" }, 
                                { "secure", true },
                                { "protectionLevel", ProtectionLevel.EncryptAndSign },
                                { "tokenImpersonationLevel", TokenImpersonationLevel.Impersonation }
                            };
            int timeoutValue;
            // The "RemotingTimeout" app setting is applied only when it parses as an integer;
            // otherwise the channel keeps its default timeout.
            if(int.TryParse(ConfigurationManager.AppSettings["RemotingTimeout"], out timeoutValue))
            {
                properties["timeout"] = timeoutValue.ToString();
            }
            RegisterSecureChannel(new TcpClientChannel(properties, sinkProvider));
        }

        /// <summary>
        /// Registers the channel secured; where the runtime cannot secure its TCP channels (Mono), unsecured.
        /// </summary>
        private static void RegisterSecureChannel(IChannel channel)
        {
            try
            {
                ChannelServices.RegisterChannel(channel, true);
            }
            catch (RemotingException)
            {
                ChannelServices.RegisterChannel(channel, false);
            }
        }

        void TimerCallback(object state)
        {
            try
            {
                // Keys are copied under the lock so the slow probes below run without blocking
                // callers that need the dictionary.
                Uri[] failedUris = null;
                lock (_FailedUris)
                {
                    if (_FailedUris.Count > 0)
                    {
                        failedUris = new Uri[_FailedUris.Keys.Count];
                        _FailedUris.Keys.CopyTo(failedUris, 0);
                    }
                }

                if (failedUris != null)
                {
                    foreach (var failedUri in failedUris)
                    {
                        try
                        {
                            Type failedType;
                            lock (_FailedUris)
                            {
                                // Re-read per URI because a caller may have cleared the set while
                                // earlier URIs were being probed; a missing entry is skipped.
                                _FailedUris.TryGetValue(failedUri, out failedType);
                            }
                            if (failedType != null)
                            {
                                // Any failure throws before Remove, so a URI that still fails
                                // stays marked until the next pass.
                                GetServiceInstance(failedUri, failedType, _DefaultConnectTimeout);
                                lock (_FailedUris)
                                {
                                    _FailedUris.Remove(failedUri);
                                }
                            }

                        }
                        catch
                        {
                        }
                    }
                }

            }
            finally
            {
                // Re-armed in finally so retries continue even if a pass throws.
                _FailedTimer.Change(_TimerInterval, Timeout.Infinite);
            }
        }

        #endregion
    }
}
