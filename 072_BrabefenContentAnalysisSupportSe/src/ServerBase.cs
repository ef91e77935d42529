/*
 * Registers the running machine as a server record and keeps that record alive. The constructor
 * fills in the host name, address and an active status. It upserts them through ServerData to get
 * ServerId, then starts a self-rescheduling heartbeat. Every 30 seconds the heartbeat stamps the
 * record and reloads its fields, so status changes made in the store reach Active and
 * IsServerPaused. The public methods push tenant and status changes back through the same
 * ServerData instance. Dispose signals the token that the heartbeat checks before each rerun.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Interfaces;

namespace Brabefen.ContentAnalysis.SupportService.BusinessLogic
{
    /// <summary>
    /// Provide all the task like server initialization details,provisioning server,clearing and updating entries .
    /// </summary>
    public class ServerBase : IServer, IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Shared with the heartbeat loop; each rescheduled run checks this source's token before
        /// calling UpdateHeartbeat again.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly TimeSpan _updateInterval;
        private readonly ServerData _serverData;
        private bool disposedValue;
        #endregion

        #region Construtor and Finalizer

        /// <summary>
        /// Order matters here. _serverData must exist before the upsert, and InitializeServer must
        /// fill the properties the upsert sends, while ServerId is still 0. _updateInterval and the
        /// token source must be set before UpdateHeartbeat, whose finally block uses both. The
        /// first heartbeat runs synchronously inside this constructor.
        /// </summary>
        public ServerBase()
        {
            _serverData = new ServerData();
            InitializeServer();
            ServerId = UpsertServerInfo();
            _updateInterval = TimeSpan.FromSeconds(30);
            _cancellationTokenSource = new CancellationTokenSource();
            UpdateHeartbeat(_cancellationTokenSource.Token);
        }
        #endregion

        #region Property

        public int ServerId { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public int Active { get; set; }
        public DateTime HeartBeat { get; set; }
        public string Remarks { get; set; }
        public string TenantId { get; set; }
        public string TenantJobId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends only ServerId, TenantId and TenantJobId, so set both tenant properties before
        /// calling; the next heartbeat reloads them from the store anyway.
        /// </summary>
        public void UpdateTenantDetail()
        {
            var serverInfo = new ServerInfo
            {
                ServerId = ServerId,
                TenantId = TenantId,
                TenantJobId = TenantJobId
            };
            _serverData.UpdateTenantDetail(serverInfo);
        }

        public void UpdateServerStatus(ServerStatus status)
        {
            // The local flag is set first so IsServerPaused reflects the change at once, before
            // the next heartbeat reload.
            Active = (int)status;
            _serverData.UpdateServerStatus(ServerId, status);
        }

        public void UpdateAllServerStatus(ServerStatus status)
        {
            // Only this instance's cached Active changes locally; the store is updated through
            // UpdateAllServerStatus.
            Active = (int)status;
            _serverData.UpdateAllServerStatus(status);
        }

        public bool IsServerPaused()
        {
            // Reads the cached value, which each heartbeat refreshes from the store, so a pause
            // set elsewhere shows up within about one 30 second interval.
            return Active == (int)ServerStatus.Paused;
        }
        #endregion

        #region Private Methods

        private void InitializeServer()
        {
            Active = (int)ServerStatus.Active;
            IPAddress = GetHostIPAddress();
            HostName = Environment.MachineName;
        }


        private int UpsertServerInfo()
        {
            var serverInfo = RetriveServerProperties();
            return _serverData.UpsertServer(serverInfo);
        }

        private string GetHostIPAddress()
        {
            IPAddress[] ipAddressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            string ipv4Address = string.Empty;

            var addressList = ipAddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (addressList != null && addressList.Any())
            {
                const string loopback = "127.0.0.1";
                ipv4Address = addressList.FirstOrDefault(p => !p.ToString().Equals(loopback)).ConvertToString();
            }

            var ipv6List = ipAddressList.Where(x => (x.AddressFamily == AddressFamily.InterNetworkV6) && !x.IsIPv6LinkLocal);
            if (ipv6List != null && ipv6List.Any())
            {
                // Runs after the IPv4 pick, so an IPv6 result overrides it even though the
                // variable keeps the IPv4 name.
                ipv4Address = ipv6List.FirstOrDefault().ConvertToString();
            }

            // A blank result is only logged; the caller still stores it.
            if (string.IsNullOrWhiteSpace(ipv4Address))
            {
                Logger.Instance.Warning($"Hostname : {Environment.MachineName}, IP address cannot be null or empty");
            }

            return ipv4Address;
        }

        /// <summary>
        /// Copies every property except HeartBeat into the entity handed to UpsertServer.
        /// </summary>
        private ServerInfo RetriveServerProperties()
        {
            var serverInfo = new ServerInfo
            {
                ServerId = this.ServerId,
                Active = this.Active,
                IPAddress = this.IPAddress,
                HostName = this.HostName,
                Remarks = this.Remarks,
                TenantId = this.TenantId,
                TenantJobId = this.TenantJobId
            };
            return serverInfo;
        }


        /// <summary>
        /// Reloads the stored row into the properties, Remarks excluded. When no row comes back,
        /// ServerId is kept and the host defaults are recomputed, so Active returns to Active and a
        /// locally set status is lost.
        /// </summary>
        private void GetServer()
        {
            var server = _serverData.GetServer(ServerId);
            if (server != null)
            {
                ServerId = server.ServerId;
                Active = server.Active;
                HostName = server.HostName;
                IPAddress = server.IPAddress;
                TenantId = server.TenantId;
                TenantJobId = server.TenantJobId;
            }
            else
            {
                Active = (int)ServerStatus.Active;
                IPAddress = GetHostIPAddress();
                HostName = Environment.MachineName;
            }
        }

        /// <summary>
        /// Task keeps running every 30 seconds intervals updating server heartbeat
        /// </summary>
        /// <param name="cancellationToken"></param>
        private void UpdateHeartbeat(CancellationToken cancellationToken)
        {
            try
            {
                // The heartbeat write comes before the reload, and a failure in either is only
                // logged so the loop keeps going.
                _serverData.UpdateServerHeartbeat(ServerId);
                GetServer();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                // Scheduling in finally means every run, including a failed one, queues the next
                // one 30 seconds later. ContinueWith runs whether the delay completes or is
                // cancelled, so the token check inside is what ends the loop.
                Task.Delay(_updateInterval, cancellationToken)
                    .ContinueWith(t =>
                    {
                        if (!cancellationToken.IsCancellationRequested) { UpdateHeartbeat(cancellationToken); }
                    });
            }
        }

        #endregion

        #region Finalizer and IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the managed path touches the token source; a finalizer call just marks the
                // instance disposed.
                if (disposing)
                {
                    _cancellationTokenSource?.CancelToken();
                }

                disposedValue = true;
            }
        }

        ~ServerBase()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
