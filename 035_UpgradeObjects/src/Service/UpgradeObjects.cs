using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization;
using System.Threading;
using System.Configuration;

using UpgradeObjects.Lightweight;

namespace UpgradeObjects.Service
{
    /// <summary>
    /// The Broker service maintains a list of registered services
    /// </summary>
    public static class Broker
    {
        private const int _TimerInterval = 60000;
        private static volatile bool _CustomErrorsOff = false;
        private static readonly object _SyncObject;
        private static List<IPAddress> _LocalAddresses;
        private static readonly Dictionary<Uri, Type> _FailedUris;
        private static readonly Timer _FailedTimer;
        private static readonly Dictionary<string, string> _Nat;

        /// <summary>
        /// Static constructor
        /// </summary>
        static Broker()
        {
            _SyncObject = new Object();
            _FailedUris = new Dictionary<Uri, Type>();
            _FailedTimer = new Timer(new TimerCallback(TimerCallback), null, _TimerInterval, Timeout.Infinite);
            _Nat = new Dictionary<string, string>();

            RegisterClientChannels();
            BuildNat();
        }

        /// <summary>
        /// This operation is expected to be performed on the client machine
        /// executing the users request for backup or upgrade to allow access to 
        /// local resources and configure tcp channels
        /// </summary>
        /// <param name="serviceType">Type of the service</param>
        /// <param name="uri">Endpoint to register the service</param>
        public static void RegisterService(Type serviceType, Uri uri)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            RegisterService(serviceType, uri, serviceType.FullName);
        }

        /// <summary>
        /// This operation is expected to be performed on the client machine 
        /// executing the users request for backup or upgrade to allow access to 
        /// local resources and configure tcp channels
        /// </summary>
        /// <param name="serviceType">Type of the service</param>
        /// <param name="uri">Endpoint to register the service</param>
        /// <param name="bindingType">Fully qualified name of the service's remoting binding class</param>
        public static void RegisterService(Type serviceType, Uri uri, string bindingType)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (bindingType == null)
            {
                throw new ArgumentNullException("bindingType");
            }

            bool success = false;

            if (serviceType.GetInterface(typeof(IServiceBase).FullName, true) == null)
            {
                throw new BrokerRegistrationException(String.Format(CultureInfo.CurrentCulture,
                    "'{0}' does not implement the service base interface '{1}'.",
                    serviceType.FullName,
                    typeof(IServiceBase).FullName));
            }

            if (IsLocalAddress(uri))
            {
                string channelName = typeof(Broker).FullName + uri.Port;
                // has a NOT been registered on the local machine
				if (ChannelServices.GetChannel(channelName) == null)
                {
                    // then build one up and use it
                    IDictionary serverProperties = new Hashtable();
                    IPAddress bindTo;
                    if (IPAddress.TryParse(uri.Host, out bindTo))
                    {
                        serverProperties["bindTo"] = bindTo.ToString();
                    }
                    serverProperties["port"] = uri.Port;
                    serverProperties["name"] = channelName;
                    serverProperties["secure"] = true;
                    serverProperties["protectionLevel"] = ProtectionLevel.EncryptAndSign;
                    serverProperties["impersonate"] = false;

                    BinaryServerFormatterSinkProvider sinkProvider = new BinaryServerFormatterSinkProvider(
                        new Hashtable() {
                            {"includeVersions", "false"},
                            {"strictBinding", "false"}
                        },
                        null);
                    sinkProvider.TypeFilterLevel = TypeFilterLevel.Low;
                    try
                    {
                        RegisterSecureChannel(new TcpChannel(serverProperties, null, sinkProvider));
                    }
                    catch (SocketException e)
                    {
                        throw new BrokerRegistrationException(String.Format(CultureInfo.CurrentCulture,
                            "Service {0} cannot be registered. There is already a listener configured on port {1}.",
                            serviceType.FullName,
                            uri.Port),
                            e);
                    }
                }
                RemotingConfiguration.RegisterWellKnownServiceType(serviceType, bindingType, WellKnownObjectMode.SingleCall);
                success = true;
            }

            if (!success)
            {
                throw new BrokerRegistrationException(String.Format(CultureInfo.CurrentCulture,
                    "Service '{0}' was not registered. Verify that the settings are correct.",
                    serviceType.FullName));
            }

            if (!_CustomErrorsOff)
            {
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
                _CustomErrorsOff = true;
            }
        }

        /// <summary>
        /// generic version for GetServiceInstance by leveraging parent implementation
        /// </summary>
        ///<param name="uris">Endpoints to the service</param>
        ///<returns>The returned service instance</returns>
        public static T GetServiceInstance<T>(Uri[] uris)
            where T : IServiceBase
        {
            Type bindingType = typeof(T);
            IServiceBase returnObject = null;
            BrokerInstanceCreateException bice = null;

            if (uris == null || uris.Length == 0)
            {
                throw new BrokerInstanceCreateException(String.Format(CultureInfo.CurrentCulture,
                    "Remoted type '{0}' could not be created. Uri array passed is empty.",
                    bindingType.FullName));
            }

            Uri[] workingUris;
            lock (_FailedUris)
            {
                // if all of the passed in uris are in the failed list, then clear it
                if (Array.TrueForAll(uris, delegate(Uri _RequiredUri) { return _FailedUris.ContainsKey(_RequiredUri); }))
                {
                    _FailedUris.Clear();
                }
                // find the required uris that are not in the failed list
                workingUris = Array.FindAll(uris, delegate(Uri _RequiredUri) { return !_FailedUris.ContainsKey(_RequiredUri); });
            }
            foreach (Uri uri in workingUris)
            {
                try
                {
                    returnObject = GetServiceInstance<T>(uri);
                    bice = null;
                }
                catch (BrokerInstanceCreateException cie)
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
                    bice = cie;
                    continue;
                }
                break;
            }
            if (bice != null) { throw bice; }
            return (T)returnObject;
        }

        /// <summary>
        /// generic version for GetServiceInstance by leveraging parent implementation
        /// </summary>
        /// <param name="uri">Endpoint to the service</param>
        /// <returns>The returned service instance</returns>
        public static T GetServiceInstance<T>(Uri uri)
            where T : IServiceBase
        {
            return (T)GetServiceInstance(uri, typeof(T));
        }

        /// <summary>
        /// determine if the uri address provided resides on a local machine
        /// </summary>
        /// <param name="uri">Uri in question</param>
        /// <returns>True if local, otherwise false</returns>
        public static bool IsLocalAddress(Uri uri)
        {
            IPAddress _UriAddress;

            if (uri.IsLoopback || uri.Host == "0.0.0.0" || String.Compare(uri.Host, Dns.GetHostName(), true) == 0)
            {
                return true;
            }

            if (_LocalAddresses == null)
            {
                lock (_SyncObject)
                {
                    if (_LocalAddresses == null)
                    {
                        List<IPAddress> list = new List<IPAddress>();
                        ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
                        foreach (ManagementObject managementObject in mgmtObjSearcher.Get())
                        {
                            string[] addresses = (string[])managementObject["IPAddress"];
                            foreach (string address in addresses)
                            {
                                list.Add(IPAddress.Parse(address));
                            }
                        }
                        _LocalAddresses = list;
                    }
                }
            }

            var uriHost = uri.Host;
            if (_Nat.ContainsKey(uriHost))
            {
                uriHost = _Nat[uriHost];
            }
            IPAddress.TryParse(uriHost, out _UriAddress);
            return _LocalAddresses.Exists(delegate(IPAddress ipAddress) { return ipAddress.Equals(_UriAddress); });
        }

        /// <summary>
        /// If defined, populate the Network Address Translation table (PublicNats) using the Configration System.
        /// In the App.Config:
        ///	<configuration>
        ///		<configSections>
        ///			<section name="PublicNats" type="System.Configuration.NameValueSectionHandler" />
        ///		</configSections>
        ///		<PublicNats>
        ///			<!--
        ///			<add key="ServerAName" value="192.168.16.15"/>
        ///			-->
        ///		</PublicNats>
        ///	</configuration>
        /// </summary>
        private static void BuildNat()
        {
            try
            {
                var publicNats = ConfigurationManager.GetSection("PublicNats") as NameValueCollection;
                if (publicNats != null)
                {
                    foreach (string key in publicNats)
                    {
                        _Nat[key] = publicNats[key];
                    }
                }
            }
            catch (ConfigurationErrorsException) {}
        }

        /// <summary>
        /// Return a live service as registered by a given endpoint using the runtime binding type
        /// </summary>
        /// <param name="uri">Endpoint to lookup</param>
        /// <param name="bindingType">Binding type the service is registered with</param>
        /// <returns>IServiceBase interface to the service on the endpoint</returns>
        private static IServiceBase GetServiceInstance(Uri uri, Type bindingType)
        {
            if (bindingType == null)
            {
                throw new ArgumentNullException("bindingType");
            }

            IServiceBase _Service = null;
            string triedUris = "";
            string errors = "";

            try
            {
                string uriBindingType =  String.Format(CultureInfo.CurrentCulture, "{0}{1}", uri, bindingType.FullName);
                triedUris += uriBindingType + ";";

                _Service = (IServiceBase)RemotingServices.Connect(bindingType, uriBindingType);

                // Test the connection with a timeout - we can't afford getting hung up here trying to
                // reach a dead node.  GetVersion is guaranteed to be a function call that returns quickly.

                AutoResetEvent _Handle = new AutoResetEvent(false);
                Exception _Exception = null;

                ThreadPool.QueueUserWorkItem(
                    delegate
                    {
                        try
                        {
                            _Service.GetVersion();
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

                if (!_Handle.WaitOne(TimeSpan.FromSeconds(30), false))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }

                if (_Exception != null)
                {
                    throw _Exception;
                }
            }
            catch (Exception e)
            {
                if ((e is RemotingException) || (e is TargetInvocationException) || (e is SocketException))
                {
                    errors += e.GetBaseException().Message + ";";
                    _Service = null;
                }
                else { throw; }
            }
            if (_Service == null)
            {
                throw new BrokerInstanceCreateException(
                    String.Format(CultureInfo.CurrentCulture,
                    "Remoted type '{0}' could not be created. Verify the following: \n\tThere may not be a listener service running. \n\tThe remoting settings are incorrect. \n\tHost machine: {1}. \n\tUris attempted were: {2}. \n\tErrors occurred were: {3}",
                    bindingType.FullName,
                    Environment.MachineName,
                    triedUris,
                    errors));
            }
            return _Service;
        }

        ///<summary>
        /// initialize the client channels to remoting based on app.config entries
        ///</summary>
        private static void RegisterClientChannels()
        {
            BinaryClientFormatterSinkProvider csp = new BinaryClientFormatterSinkProvider(
                new Hashtable() {
                    {"includeVersions", "false"},
                    {"strictBinding", "false"}
                },
                null);
            Hashtable clientChannelProps = new Hashtable();
            clientChannelProps["name"] = "EncryptedBinaryClient";
            int timeout;
            if (!int.TryParse(ConfigurationManager.AppSettings["RemotingTimeout"], out timeout))
            {
                timeout = 600000; // in milliseconds = 10 minutes
            }
            clientChannelProps["timeout"] = timeout.ToString();
            clientChannelProps["socketCacheTimeout"] = "30"; // in seconds
            clientChannelProps["secure"] = true;
            clientChannelProps["protectionLevel"] = ProtectionLevel.EncryptAndSign;
            clientChannelProps["tokenImpersonationLevel"] = System.Security.Principal.TokenImpersonationLevel.Impersonation;

            RegisterSecureChannel(new TcpClientChannel(clientChannelProps, csp));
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

        ///<summary>
        /// function evaulated when the timer expires
        ///</summary>
        private static void TimerCallback(Object state)
        {
            try
            {
                if (_FailedUris.Count > 0)
                {
                    // make a temp copy of failed uris we are evaluating and
                    // remove from failed list in case they fail this time.
                    Uri[] uris;
                    lock (_FailedUris)
                    {
                        uris = new Uri[_FailedUris.Keys.Count];
                        _FailedUris.Keys.CopyTo(uris, 0);
                    }
                    foreach (Uri uri in uris)
                    {
                        try
                        {
                            lock (_FailedUris)
                            {
                                _FailedUris.Remove(uri);
                            }
                        }
                        catch (Exception) { } // don't worry about it.
                    }
                }
            }
            finally
            {
                _FailedTimer.Change(_TimerInterval, Timeout.Infinite);
            }
        }
    }

    ///<summary>
    /// The BrokerInstanceCreateException is raised when a requested remoting instance cannot be created 
    ///</summary>
    [Serializable]
    public sealed class BrokerInstanceCreateException : Exception
    {
        ///<summary>
        /// Default Constructor
        ///</summary>
        public BrokerInstanceCreateException() {}

        ///<summary>
        /// Overloaded Constructor, providing exception message
        ///</summary>
        ///<param name="message">Main cause of the exception</param>
        public BrokerInstanceCreateException(String message) : base(message) { }

        ///<summary>
        /// Overloaded Constructor, providing exception message and inheriting another exception
        ///</summary>
        ///<param name="message">Main cause of the exception</param>
        ///<param name="innerException">Inherited cause</param>
        public BrokerInstanceCreateException(String message, Exception innerException) : base(message, innerException) { }

        ///<summary>
        /// Constructor containing serialization semantics
        ///</summary>
        ///<param name="info">Serialization information</param>
        ///<param name="context">Serialization context</param>
        private BrokerInstanceCreateException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    ///<summary>
    /// The BrokerRegistrationException class is raised when the specified remoting service cannot be registered
    ///</summary>
    [Serializable]
    public sealed class BrokerRegistrationException : Exception
    {
        ///<summary>
        /// Default Constructor
        ///</summary>
        public BrokerRegistrationException() {}

        ///<summary>
        /// Overloaded Constructor, providing exception message
        ///</summary>
        ///<param name="message">Main cause of the exception</param>
        public BrokerRegistrationException(String message) : base(message) { }

        ///<summary>
        /// Overloaded Constructor, providing exception message and inheriting another exception
        ///</summary>
        ///<param name="message">Main cause of the exception</param>
        ///<param name="innerException">Inherited cause</param>
        public BrokerRegistrationException(String message, Exception innerException) : base(message, innerException) { }

        ///<summary>
        /// Constructor containing serialization semantics
        ///</summary>
        ///<param name="info">Serialization information</param>
        ///<param name="context">Serialization context</param>
        private BrokerRegistrationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    ///<summary>
    /// ServiceBase implements the IServiceBase interface that all network objects should implement to have access
    /// to the static methods of the backup service broker
    ///</summary>
    public abstract class ServiceBase : MarshalByRefObject, IServiceBase
    {
        /// <summary>
        /// Return the version of the underlaying assembly
        /// </summary>
        /// <returns>Assembly Version</returns>
        public Version GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }
    }
}
