/*
 * Gives callers an IManagementServiceConsole whose operations all run on a remote management
 * service, reached through the endpoints supplied when the broker is created. Callers get a broker
 * only through GetProxy, which makes one GetVersion round trip before handing it out. Each
 * operation asks Broker.GetServiceInstance for an instance for the stored endpoints and keeps it
 * in the service field. It then forwards its arguments and the result unchanged and passes the
 * instance to Broker.CleanUpRemoteChannel in a finally block. The broker keeps no state between
 * operations beyond the endpoints and the last acquired instance, so related calls are linked only
 * by the identifiers the remote side returns. A few operations ask for a longer timeout, one turns
 * any failure into false, and GetVersion retries over a remoting transport when the first attempt
 * fails.
 */
namespace Melretro.Dorvetro.Shared.Service.Management
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.ServiceModel;
	using System.ServiceProcess;
	using IO;
	using Partial;
	using Shared;
	using Shared.ContentDB;
	using Shared.ContentDB.RestoreModels;
	using Shared.Helpers;
	using Shared.Restrictions;
	using Shared.Service.Backup;
	using Shared.Service.Management.Alerting;
	using Shared.Service.Management.Schedule;
	using Shared.Service.SearchConditions;
	using Shared.SPWrappers.IndexedCollections;
	using Shared.SPWrappers.Live;
	using SQL;
	using VSS;

	/// <summary>
	/// This class acts as a remote proxy for the management service.
	/// </summary>
	public sealed class ManagementServiceConsoleBroker : IManagementServiceConsole, IServiceBase
	{
		/// <summary>
		/// Endpoints handed to Broker on every operation. The constructor stores the caller's array
		/// reference rather than a copy, so if the caller later changes an element of that array,
		/// later operations target the changed endpoint.
		/// </summary>
		private readonly Uri[] uris;
		/// <summary>
		/// Holds the instance acquired by the operation in progress. Every operation overwrites it
		/// before making its remote call, and its finally block reads it back, so the cleanup
		/// always receives what the field holds at that moment. Being a single field per broker, it
		/// only ever reflects the most recent acquisition.
		/// </summary>
		private IManagementServiceConsole service;

		/// <summary>
		/// Creates the broker and makes a GetVersion call before returning it, so a broker that
		/// cannot reach its service fails here rather than on its first real operation. The version
		/// value is discarded. If GetVersion throws, including after its remoting retry fails, the
		/// exception leaves this method and no broker is returned.
		/// </summary>
		public static IManagementServiceConsole GetProxy(Uri[] uris)
		{
			var broker = new ManagementServiceConsoleBroker(uris);
			broker.GetVersion(); // The version is going to be the first call to the service
			return broker;
		}

		/// <summary>
		/// Wraps the single endpoint in a one-element array and goes through the same GetVersion
		/// check, so it succeeds and fails under the same conditions as the array overload.
		/// </summary>
		public static IManagementServiceConsole GetProxy(Uri uri)
		{
			return ManagementServiceConsoleBroker.GetProxy(new Uri[] { uri });
		}

		/// <summary>
		/// Private, so every broker comes from GetProxy and has passed a GetVersion round trip. The
		/// constructor only stores the array and performs no checks on it, so a null or empty array
		/// can only cause trouble once an operation hands it to Broker.
		/// </summary>
		private ManagementServiceConsoleBroker(Uri[] uris)
		{
			this.uris = uris;
		}

		/// <summary>
		/// The account and password strings are forwarded exactly as received; the broker does not
		/// transform, decrypt or inspect them, and the whole validation result comes from the
		/// remote service.
		/// </summary>
		public FarmValidationResult CheckBackupServiceAccountRequirements(string centralAdmin, string encryptedAccount, string encryptedPassword)
		{
			// This try/finally is the pattern every operation repeats. The instance goes into the
			// field first so the finally block can find it, and the finally block runs on both a
			// normal return and an exception, so the channel is handed back even when the remote
			// call faults. Exceptions from the remote call are not caught here and reach the
			// caller unchanged.
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.CheckBackupServiceAccountRequirements(centralAdmin, encryptedAccount, encryptedPassword);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes no arguments, so the answer describes the machine hosting the remote service, not
		/// the caller's machine.
		/// </summary>
		public bool IsProtocolEnabledForSQL()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsProtocolEnabledForSQL();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The file path is sent as a plain string and is interpreted by the remote service, so it
		/// must make sense from that service's point of view rather than the caller's.
		/// </summary>
		public bool IsCentralAdminContentDatabase(string filePath)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsCentralAdminContentDatabase(filePath);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The node id and connection string travel to the remote side, which reads the content
		/// there. The complete content comes back as one byte array in a single response, not as a
		/// stream.
		/// </summary>
		public byte[] GetNodeBinaryContent(string nodeId, string connectionString, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetNodeBinaryContent(nodeId, connectionString, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns nothing, so returning normally means only that the remote call completed without
		/// throwing.
		/// </summary>
		public void UpdateBackupServicesStatus()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.UpdateBackupServicesStatus();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the serialized server list exactly as the remote service builds it.
		/// GetAllLiveServers and GetAllLiveServersForInitialConfiguration take the same farm id and
		/// differ only in which remote method they invoke.
		/// </summary>
		public PBSerializedObjectList<LivePBServer> GetLiveServers(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLiveServers(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a Guid instead of a result. Each call here opens its own channel, so the broker
		/// keeps nothing from this request, and the returned Guid is the only thing a caller can
		/// pass to GetServicesStatusResult to fetch the outcome later.
		/// </summary>
		public Guid InitGetServicesStatus(List<CheckServicesStatusRequest> checkServiceRequestList)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.InitGetServicesStatus(checkServiceRequestList);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}
		/// <summary>
		/// Uses a separate channel from the call that produced the requestId, so the remote side
		/// has to have kept the request's state between the two calls.
		/// </summary>
		public Dictionary<Guid, FarmServersUpgradeStatus> GetServicesStatusResult(Guid requestId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetServicesStatusResult(requestId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Both the host-named URL and the farm id are forwarded unchanged, and the capability
		/// object is built entirely by the remote service.
		/// </summary>
		public HostNamedSSLCapabilities GetHNSCRestoreRestricctions(string hostNamedUrl, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetHNSCRestoreRestricctions(hostNamedUrl, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The retention count is forwarded without any range check, so how zero or negative values
		/// are treated is left to the remote service.
		/// </summary>
		public void GroomLogs(int numberOfLogsToRetain)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.GroomLogs(numberOfLogsToRetain);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same shape as GetLiveServers. Only the remote method differs, so any difference in the
		/// returned list comes from the service, not from this broker.
		/// </summary>
		public PBSerializedObjectList<LivePBServer> GetAllLiveServers(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetAllLiveServers(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// A third variant of the live-server query for one farm id. The broker applies no
		/// filtering of its own to what comes back.
		/// </summary>
		public PBSerializedObjectList<LivePBServer> GetAllLiveServersForInitialConfiguration(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetAllLiveServersForInitialConfiguration(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The count is computed remotely for the given farm; this method adds no caching, so every
		/// call makes a new round trip.
		/// </summary>
		public int GetWfeCount(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetWfeCount(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Starts a remote request and returns its Guid. The host name and read credentials are
		/// passed unchanged, and any later lookup of the outcome has to be done with that Guid in a
		/// separate call.
		/// </summary>
		public Guid InitRequestFarmInformationFromConfigDatabase(string hostname, AuthToken registryReadCredentials)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.InitRequestFarmInformationFromConfigDatabase(hostname, registryReadCredentials);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the remote list of backup servers for one farm; an unknown farm id is handled
		/// entirely by the remote service.
		/// </summary>
		public List<BackupServer> GetBackupServersPerFarm(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetBackupServersPerFarm(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes no farm id, so the bindings returned are whatever the remote service holds across
		/// everything it manages.
		/// </summary>
		public Dictionary<string, BackupServer> GetWebApplicationBindings()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetWebApplicationBindings();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Forwards both ids as a pair in a single call. Passing the same id twice, or ids that do
		/// not exist, is left for the remote side to reject or ignore.
		/// </summary>
		public void SwapBackupServiceOrders(int firstBackupServiceId, int secondBackupServiceId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SwapBackupServiceOrders(firstBackupServiceId, secondBackupServiceId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Promotion happens in one remote call. The broker does not first check that the server id
		/// belongs to the farm.
		/// </summary>
		public void PromoteBackupServerToPrimary(int backupServerId, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.PromoteBackupServerToPrimary(backupServerId, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The key/value pair is passed straight back from the remote call, so its meaning is
		/// defined by the remote implementation.
		/// </summary>
		public KeyValuePair<string, bool> IsPrimaryBackupServiceRunning(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsPrimaryBackupServiceRunning(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The flag is forwarded under its parameter name as spelled, and the status object is
		/// built remotely.
		/// </summary>
		public BackupServicesStatus GetNonRunningBackupServices(Guid farmId, bool useVssComponenets)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetNonRunningBackupServices(farmId, useVssComponenets);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves through its own channel. A save followed by a bind or unbind are separate remote
		/// calls, and no transaction here spans them.
		/// </summary>
		public void SaveBackupServer(BackupServer backupServer)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SaveBackupServer(backupServer);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Binding uses the web application's name as the key, so the name must match what the
		/// remote service stores, character for character as the service compares it.
		/// </summary>
		public void BindWebApplicationToBackupService(string webApplicationName, int backupServerId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.BindWebApplicationToBackupService(webApplicationName, backupServerId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes only the name and no server id, so whichever binding the remote side holds for
		/// that name is the one affected.
		/// </summary>
		public void UnbindWebApplication(string webApplicationName)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.UnbindWebApplication(webApplicationName);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Answers for one farm only; the broker combines no data from other farms.
		/// </summary>
		public bool IsAnyBackupServiceRegisteredPerFarm(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsAnyBackupServiceRegisteredPerFarm(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The user name is passed as a string argument. The broker attaches no caller identity of
		/// its own, so the remote side judges access from this value.
		/// </summary>
		public PBSerializedObjectList<LivePBWebApplication> GetLiveWebApplications(string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLiveWebApplications(username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Needs both the web service id and the web application id along with user and farm; all
		/// four are forwarded in order.
		/// </summary>
		public LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLiveWebApplication(webServiceId, webApplicationId, username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Looks up a single web by site id and web id, under the same user-name-as-argument rule
		/// as the other live queries.
		/// </summary>
		public LivePBWeb GetLiveWeb(Guid siteId, Guid webId, string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLiveWeb(siteId, webId, username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the document libraries of one web as a serialized list, using the same site,
		/// web, user and farm arguments as GetLiveWeb.
		/// </summary>
		public PBSerializedObjectList<LivePBList> GetLiveDocumentLibraries(Guid siteId, Guid webId, string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLiveDocumentLibraries(siteId, webId, username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns nothing. To find the request again a caller needs an identifier it already
		/// holds, because GetRequest, DeleteRequest and the other request operations all take a
		/// Guid.
		/// </summary>
		public void SubmitRequest(RequestConfigBase requestConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SubmitRequest(requestConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Both out values are assigned by the forwarded call, and the broker only passes them
		/// through. If the remote call throws, the exception propagates and the caller never reads
		/// them.
		/// </summary>
		public OperationStatusCode GetFileData(PartialRestoreRequestConfig requestConfig, bool createTrackingRecord, out string output, out byte[] fileBytes)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetFileData(requestConfig, createTrackingRecord, out output, out fileBytes);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the Guid of the new record. SaveTrackingRecordStatus takes a Guid as its first
		/// argument, and this broker keeps nothing between the two calls.
		/// </summary>
		public Guid CreateTrackingRecord(PartialRestoreRequestConfig restoreRequest)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.CreateTrackingRecord(restoreRequest);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Each status update is its own remote call over its own channel, so successive updates
		/// arrive at the service as independent calls.
		/// </summary>
		public void SaveTrackingRecordStatus(Guid operationGuid, OperationStatusCode statusCode, string resultText)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SaveTrackingRecordStatus(operationGuid, statusCode, resultText);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the request configuration base type as the remote side produced it; the concrete
		/// subtype depends on what was stored.
		/// </summary>
		public RequestConfigBase GetRequest(Guid guid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetRequest(guid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Deletes a single request. For several at once, DeleteSetOfRequests reports failure as
		/// false instead of throwing.
		/// </summary>
		public void DeleteRequest(Guid requestGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.DeleteRequest(requestGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// This is the one operation besides GetVersion that catches exceptions. Any failure,
		/// including failure to obtain an instance, becomes false, so the caller cannot tell a
		/// remote false from a transport error. The finally block still runs after the catch.
		/// </summary>
		public bool DeleteSetOfRequests(IList<Guid> requestGuids)
		{
			var result = true;
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				result = this.service.DeleteSetOfRequests(requestGuids);
			}
			catch (Exception)
			{
				result = false;
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}

			return result;
		}

		/// <summary>
		/// Takes the same Guid type as GetRequest but calls a different remote method, so which
		/// record a given Guid matches depends on the service.
		/// </summary>
		public RequestConfigBase GetRequestExecution(Guid guid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetRequestExecution(guid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Fetches one operation by its Guid; an unknown Guid is answered however the remote
		/// service chooses.
		/// </summary>
		public OperationConfig GetOperation(Guid operationGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetOperation(operationGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Cancellation is a single request sent to the service. Returning normally here does not
		/// mean the operation has already stopped, only that the call was accepted without an
		/// exception.
		/// </summary>
		public void CancelOperation(Guid operationGuid, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.CancelOperation(operationGuid, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The condition list is forwarded as given, and the broker does no filtering of its own on
		/// the result.
		/// </summary>
		public List<RequestConfigBase> SearchRequests(IList<SearchCondition> conditions)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.SearchRequests(conditions);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The UI variant also reports, through two out values set remotely, whether the result
		/// list is complete and a last-modified time that may be null.
		/// </summary>
		public List<SearchRequestResult> SearchRequestsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? lastModifiedDate)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.SearchRequestsForUI(conditions, out fullResultsReturned, out lastModifiedDate);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same as SearchRequests but for operations. The returned list is built on the remote
		/// side.
		/// </summary>
		public List<OperationConfig> SearchOperations(IList<SearchCondition> conditions)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.SearchOperations(conditions);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Mirrors SearchRequestsForUI for operations, with the same completeness flag and nullable
		/// time.
		/// </summary>
		public List<SearchOperationResult> SearchOperationsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? lastModifiedDate)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.SearchOperationsForUI(conditions, out fullResultsReturned, out lastModifiedDate);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Each pair in the returned list couples content metadata with its content tree; the
		/// broker passes the list through without touching it.
		/// </summary>
		public IList<KeyValuePair<SpContentMetadata, SpContentTree>> GetCdbPartialBackupSets(List<Guid> desiredSetGuids)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetCdbPartialBackupSets(desiredSetGuids);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The metadata describes where the content lives, and the remote side resolves it to site
		/// collection URLs.
		/// </summary>
		public List<string> GetSiteCollectionsUrls(SpContentMetadata metadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSiteCollectionsUrls(metadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes a list of backup set Guids and returns a list type specific to partial sets, built
		/// remotely.
		/// </summary>
		public PartialBackupSetList GetPartialBackupSets(List<Guid> backupSetGuids)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetPartialBackupSets(backupSetGuids);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The default of true applies only when the call is made through a variable of this class
		/// type. C# takes optional values from the type used at the call site, so a call through
		/// the interface uses the interface's default, and this method forwards whichever value it
		/// received.
		/// </summary>
		public void DeleteOperation(Guid operationGuid, string username, bool removeFilesFromDisk = true)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.DeleteOperation(operationGuid, username, removeFilesFromDisk);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same call-site default rule as DeleteOperation. The list and user name are sent in one
		/// remote call rather than one call per operation.
		/// </summary>
		public void DeleteOperations(List<OperationToDelete> operations, string username, bool remofilesFromDisk = true)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.DeleteOperations(operations, username, remofilesFromDisk);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the children keyed by Guid. A caller can pass these values back to
		/// DeleteOperations, which takes OperationToDelete items.
		/// </summary>
		public Dictionary<Guid, OperationToDelete> GetOperationChildren(Guid operationId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetOperationChildren(operationId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Submits the search and returns nothing. Callers then poll IsSearchOperationCompleted and
		/// read GetSearchResult, each through its own channel.
		/// </summary>
		public void SubmitSearchOperation(GranularSearch granularSearch)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SubmitSearchOperation(granularSearch);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Cancels by search id and farm id. Like other cancellations, a normal return only means
		/// the request reached the service.
		/// </summary>
		public void CancelGranularSearchOperation(Guid granularSearhId, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.CancelGranularSearchOperation(granularSearhId, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Intended for polling. Each poll opens and cleans up its own channel, so a tight polling
		/// loop makes that many remote round trips.
		/// </summary>
		public bool IsSearchOperationCompleted(Guid searchOperationId, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsSearchOperationCompleted(searchOperationId, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Reads the finished search's tree. The broker does not check completion first; that order
		/// is up to the caller.
		/// </summary>
		public SpContentTree GetSearchResult(Guid searchOperationId, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSearchResult(searchOperationId, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The regular expression is sent as text and is neither compiled nor validated here, so an
		/// invalid pattern is reported by the remote side.
		/// </summary>
		public SpContentTree GetSPGranularObjectsForUI(SpContentNode searchNode, SpContentMetadata metadata, string regex, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSPGranularObjectsForUI(searchNode, metadata, regex, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The date range is forwarded as two DateTime values without checking that the start comes
		/// before the end.
		/// </summary>
		public SpContentTree GetSsrDocumentsForSite(SpContentNode searchNode, SpContentMetadata metadata, string regex, DateTime startDate, DateTime endDate, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSsrDocumentsForSite(searchNode, metadata, regex, startDate, endDate, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns one compressed object identified by both the set Guid and the object Guid.
		/// PartialBackupSetCompressedObjectExists checks for the same pair without transferring it.
		/// </summary>
		public PBCompressedObject GetPartialBackupSetCompressedObject(Guid backupSetGuid, Guid objectGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetPartialBackupSetCompressedObject(backupSetGuid, objectGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Lists the object Guids of a set, which can then be fetched one at a time with
		/// GetPartialBackupSetCompressedObject.
		/// </summary>
		public List<Guid> GetPartialBackupSetCompressedObjectGuids(Guid backupSetGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetPartialBackupSetCompressedObjectGuids(backupSetGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		public void InstallBackupService(Guid farmId, string hostName, AuthToken agentToken, AuthToken installerToken)
		{
			try
			{
				// After acquiring the instance, the method casts it to IContextChannel and sets a
				// ten-minute operation timeout on that instance before installing. The cast
				// assumes the instance implements that interface; if it does not, an
				// InvalidCastException is raised, and the finally block still runs.
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				((IContextChannel)this.service).OperationTimeout = TimeSpan.FromMinutes(10);
				this.service.InstallBackupService(farmId, hostName, agentToken, installerToken);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Starts installation on a list of servers and returns a Guid that
		/// GetBackupServicesInstallationResult accepts. The user name and password are forwarded
		/// unchanged.
		/// </summary>
		public Guid InitBackupServicesInstallation(Guid farmId, IList<string> serversList, string userName, string encryptedPassword)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.InitBackupServicesInstallation(farmId, serversList, userName, encryptedPassword);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Looks up results by request id. Requests started by
		/// InitRequestFarmInformationFromConfigDatabase return such a Guid.
		/// </summary>
		public SPConfigurationDatabaseInfo GetSPConfigurationDatabaseInfo(Guid requestId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSPConfigurationDatabaseInfo(requestId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the installation result for a request id. Until the remote work finishes, the
		/// service decides what this reports.
		/// </summary>
		public ServiceInstallationResult GetBackupServicesInstallationResult(Guid requestId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetBackupServicesInstallationResult(requestId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The host name and impersonation token are both forwarded. Starting the service happens
		/// on the remote side, under whatever identity the token carries there.
		/// </summary>
		public void StartBackupService(string hostname, AuthToken impersonationContext)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.StartBackupService(hostname, impersonationContext);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The counterpart to StartBackupService, using the same arguments and the same forwarding.
		/// </summary>
		public void StopBackupService(string hostname, AuthToken impersonationContext)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.StopBackupService(hostname, impersonationContext);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a System.ServiceProcess status value produced remotely, so it reflects the
		/// service as seen from the remote side.
		/// </summary>
		public ServiceControllerStatus GetBackupServiceStatus(string hostname, AuthToken impersonationContext)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetBackupServiceStatus(hostname, impersonationContext);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same host name and token arguments as the start, stop and status calls; the yes or no
		/// answer comes from the remote service.
		/// </summary>
		public bool IsBackupServiceUpgradable(string hostname, AuthToken impersonationContext)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsBackupServiceUpgradable(hostname, impersonationContext);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes no farm id, so the instance list is whatever the remote service can discover from
		/// where it runs.
		/// </summary>
		public List<string> GetSQLServerInstances()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSQLServerInstances();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Unlike GetSQLServerInstances, this returns a single string rather than a list; how it is
		/// formatted is decided remotely.
		/// </summary>
		public string GetSQLServerInstancesFromFarm(Guid farmIdGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSQLServerInstancesFromFarm(farmIdGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the configuration object as the remote side serialized it; changes to it take
		/// effect only after SaveManagementServiceConfig is called.
		/// </summary>
		public ManagementServiceConfig GetManagementServiceConfig()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetManagementServiceConfig();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends the whole configuration object in one call; the broker does not merge it with the
		/// current remote values.
		/// </summary>
		public void SaveManagementServiceConfig(ManagementServiceConfig serviceConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SaveManagementServiceConfig(serviceConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Applies one backup service configuration to all backup services in a single remote call.
		/// </summary>
		public void SetAllBackupServiceConfigs(BackupServiceConfig serviceConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.SetAllBackupServiceConfigs(serviceConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns nothing, so a failed connection test can only show up as an exception thrown
		/// from the remote call.
		/// </summary>
		public void TestRepositoryConnection(ManagementServiceConfig serviceConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.TestRepositoryConnection(serviceConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a string rather than a bool; what it contains for a valid repository is defined
		/// by the remote service.
		/// </summary>
		public string IsValidRepositoryToImport(ManagementServiceConfig serviceConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsValidRepositoryToImport(serviceConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Reads the license status from the remote service on every call; nothing is cached in the
		/// broker.
		/// </summary>
		public LicenseStatus RetrieveLicenseStatus()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.RetrieveLicenseStatus();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Registers the given server name remotely. Registering the same name twice is handled by
		/// the service.
		/// </summary>
		public void RegisterWebConsole(string serverName)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.RegisterWebConsole(serverName);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Online activation is done by the remote service. A failure comes back to the caller as
		/// an exception.
		/// </summary>
		public void ActivateLicenseOnline(string licenseKey)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.ActivateLicenseOnline(licenseKey);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the request data for offline activation. Its result is what the caller later
		/// submits, in some form, through ActivateLicenseOffline.
		/// </summary>
		public string GetOfflineActivationRequestData(string licenseKey)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetOfflineActivationRequestData(licenseKey);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Completes offline activation by forwarding the data string exactly as received.
		/// </summary>
		public void ActivateLicenseOffline(string activationData)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				this.service.ActivateLicenseOffline(activationData);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The reason comes back through the out value set by the remote call; this method reads
		/// the field without the this qualifier, but it is the same instance.
		/// </summary>
		public bool IsLicenseValid(string licenseKey, out string licenseInvalidReason)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.IsLicenseValid(licenseKey, out licenseInvalidReason);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The flag controls, on the remote side, whether invalid licenses are included in the
		/// returned information.
		/// </summary>
		public PBLicenseInfo GetActiveLicenseInfo(bool includeInvalid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.GetActiveLicenseInfo(includeInvalid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a single key string as stored remotely; the broker neither parses nor checks it.
		/// </summary>
		public string GetMostRecentLegacyKey()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetMostRecentLegacyKey();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// This and the other telemetry calls read the endpoints without the this qualifier, but
		/// use the same field as every other operation.
		/// </summary>
		public bool GetTelemetryOptIn()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetTelemetryOptIn();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves the opt-in value remotely; GetTelemetryOptIn reads it back through a separate
		/// call.
		/// </summary>
		public void SaveTelemetryOptIn(bool newValue)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveTelemetryOptIn(newValue);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends one feature name from the TelemetryHelper enumeration through the remote service.
		/// </summary>
		public void SendTelemetryFeature(TelemetryHelper.FeatureName featureName)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SendTelemetryFeature(featureName);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Like SendTelemetryFeature, plus a dictionary of extra values forwarded unchanged.
		/// </summary>
		public void SendTelemetryFeatureWithExtendedInfo(TelemetryHelper.FeatureName featureName, Dictionary<string, string> parameters)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SendTelemetryFeatureWithExtendedInfo(featureName, parameters);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Passes SharedConstants.ImportBackupSetTimeoutSeconds when acquiring the instance, unlike
		/// most operations, which pass no timeout. The integer returned comes from the remote
		/// import.
		/// </summary>
		public int ImportBackupSets(StorageOptions storageOptions, string backupSetRoot, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris, SharedConstants.ImportBackupSetTimeoutSeconds);
				return this.service.ImportBackupSets(storageOptions, backupSetRoot, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Passes 600 in the position where other calls pass a named timeout constant, so this
		/// import gets the same kind of extended allowance as the farm property calls.
		/// </summary>
		public void ImportRepository(SpContentMetadata dbConnection)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris, 600);
				this.service.ImportRepository(dbConnection);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The three ulong values are set by the remote call and describe the path as seen from the
		/// machine running the service.
		/// </summary>
		public void GetDirectoryFreeSpace(StorageOptions storageOptions, string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.GetDirectoryFreeSpace(storageOptions, path, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// An overload that also names a backup server, so the service can answer for that server
		/// instead of the default location; the out values are passed through in the same way.
		/// </summary>
		public void GetDirectoryFreeSpace(BackupServer backupServer, StorageOptions storageOptions, string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.GetDirectoryFreeSpace(backupServer, storageOptions, path, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Opens a backup set directory for a farm; the directory string is forwarded as given.
		/// </summary>
		public void OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.OpenBackupSetDirectory(storageOptions, backupSetDirectory, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// An overload keyed by backup server instead of farm id, with the arguments in a different
		/// order; the compiler picks between the two by argument types.
		/// </summary>
		public void OpenBackupSetDirectory(BackupServer backupServer, StorageOptions storageOptions, string backupSetDirectory)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.OpenBackupSetDirectory(backupServer, storageOptions, backupSetDirectory);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Nine counts come back as out values set by the remote call. The conditions list, which
		/// is the only input besides the number of days, comes last, after all the out parameters.
		/// </summary>
		public void GetLastXDaysActivityReport(int days, out int backupSuccessful, out int backupWarning, out int backupFailed, out int backupCancelled, out int restoreSuccessful, out int restoreWarning, out int restoreFailed, out int restoreCancelled, out int scheduledRequests, List<SearchCondition> conditions)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.GetLastXDaysActivityReport(days, out backupSuccessful, out backupWarning, out backupFailed, out backupCancelled, out restoreSuccessful, out restoreWarning, out restoreFailed, out restoreCancelled, out scheduledRequests, conditions);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Upgrades one backup set identified by root path, set Guid and farm, all forwarded in
		/// order.
		/// </summary>
		public void UpgradeBackupSetDirectory(string backupSetRoot, Guid backupSetGuid, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.UpgradeBackupSetDirectory(backupSetRoot, backupSetGuid, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends the whole list in one remote call instead of calling SubmitRequest once per item.
		/// </summary>
		public void SubmitRequestBatch(List<RequestConfigBase> requests)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SubmitRequestBatch(requests);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Checks for an object without transferring it, which avoids fetching a compressed object
		/// only to learn whether it exists.
		/// </summary>
		public bool PartialBackupSetCompressedObjectExists(Guid backupSetGuid, Guid objectGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.PartialBackupSetCompressedObjectExists(backupSetGuid, objectGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Availability is decided remotely for the set Guid; the broker makes no local file check.
		/// </summary>
		public bool IsBackupSetAvailable(Guid backupSetGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.IsBackupSetAvailable(backupSetGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the default alert configuration object built by the remote service.
		/// </summary>
		public AlertConfig GetDefaultAlertConfig()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetDefaultAlertConfig();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends the configuration in full; TestSmtpConnection takes the same type, so a
		/// configuration can be tested before it is saved.
		/// </summary>
		public void SaveAlertConfig(AlertConfig alertConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveAlertConfig(alertConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns alert records matching the conditions; the filtering happens remotely.
		/// </summary>
		public List<Alert> SearchAlerts(IList<SearchCondition> conditions)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.SearchAlerts(conditions);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Alert counterpart of the other ForUI searches, with the same completeness flag and
		/// nullable last-modified out values.
		/// </summary>
		public List<SearchAlertResult> SearchAlertsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? lastModifiedDate)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.SearchAlertsForUI(conditions, out fullResultsReturned, out lastModifiedDate);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Fetches one alert by Guid and returns it as the remote service built it.
		/// </summary>
		public Alert GetAlert(Guid alertGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetAlert(alertGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves a single alert through its own remote call.
		/// </summary>
		public void SaveAlert(Alert alert)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveAlert(alert);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The dictionary maps each trigger type to a count for the date range and conditions.
		/// Types with no occurrences may simply be absent, as the remote side decides.
		/// </summary>
		public Dictionary<AlertTriggerType, int> GetAlertTriggerCountReport(DateTime startDate, DateTime endDate, List<SearchCondition> conditions)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetAlertTriggerCountReport(startDate, endDate, conditions);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns nothing, so an SMTP failure reaches the caller as an exception from the remote
		/// call.
		/// </summary>
		public void TestSmtpConnection(AlertConfig alertConfig)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.TestSmtpConnection(alertConfig);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Resolves a farm id from a server name on the remote side; what comes back when nothing
		/// is found is decided by the service.
		/// </summary>
		public Guid TryToGetFarmIdFromService(string serverName)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.TryToGetFarmIdFromService(serverName);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a System.Version describing the farm build, distinct from the service version
		/// returned by GetVersion.
		/// </summary>
		public Version GetFarmBuildVersion(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetFarmBuildVersion(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Answered remotely for the given farm id; the broker keeps no cache of the answer.
		/// </summary>
		public bool IsLocalFarmMoss(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.IsLocalFarmMoss(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Counts servers across all farms the remote service knows about; takes no farm id.
		/// </summary>
		public int CountServersForAllFarms()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.CountServersForAllFarms();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Checks the user against the local administrators of the machine running the service, not
		/// the caller's machine.
		/// </summary>
		public bool IsUserLocalAdmin(string username)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.IsUserLocalAdmin(username);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Farm administrator check for a user name string in a given farm, decided remotely.
		/// </summary>
		public bool IsUserSPFarmAdmin(string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.IsUserSPFarmAdmin(username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes both the web application id and its name together with the user and farm, and
		/// forwards all four.
		/// </summary>
		public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.IsUserFullControlByPolicy(webAppId, webAppName, username, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Fetches one contact card by Guid.
		/// </summary>
		public ManagementContactCard GetManagementContactCard(Guid managementContactCardGuid)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetManagementContactCard(managementContactCardGuid);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves the card object as given; creating a new card and updating an existing one go
		/// through the same method.
		/// </summary>
		public void SaveManagementContactCard(ManagementContactCard mcc)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveManagementContactCard(mcc);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Deletes by passing the whole card object rather than only its Guid.
		/// </summary>
		public void DeleteManagementContactCard(ManagementContactCard mcc)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.DeleteManagementContactCard(mcc);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns all managed locations; the overload below restricts the list by type on the
		/// remote side.
		/// </summary>
		public List<ManagedLocation> GetManagedLocations()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetManagedLocations();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Filtered overload; picked by the compiler whenever a ManagedLocationType argument is
		/// supplied.
		/// </summary>
		public List<ManagedLocation> GetManagedLocations(ManagedLocationType managedLocationType)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetManagedLocations(managedLocationType);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves one location through its own call.
		/// </summary>
		public void SaveManagedLocation(ManagedLocation location)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveManagedLocation(location);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Deletes by passing the whole location object.
		/// </summary>
		public void DeleteManagedLocation(ManagedLocation location)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.DeleteManagedLocation(location);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns events for the last given number of days; the day count is forwarded unchecked.
		/// </summary>
		public List<HealthMonitoringEvent> GetHealthMonitoringEvents(int lastXDays)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				return this.service.GetHealthMonitoringEvents(lastXDays);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves a single health event through its own call.
		/// </summary>
		public void SaveHealthMonitoringEvent(HealthMonitoringEvent healthEvent)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
				this.service.SaveHealthMonitoringEvent(healthEvent);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the VSS components of a farm as built remotely.
		/// </summary>
		public IList<VssComponent> GetVssComponents(Guid farmId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
	            return this.service.GetVssComponents(farmId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Takes a list of backup set requests plus a farm and returns all matching sets in one
	    /// response.
	    /// </summary>
	    public VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests, Guid farmId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
	            return this.service.GetVssBackupSets(backupSetRequests, farmId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Same argument and return types as GetVssComponents, but calls a different remote method.
	    /// </summary>
	    public IList<VssComponent> GetVssCoverageMap(Guid farmId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(uris);
	            return this.service.GetVssCoverageMap(farmId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Lists configuration file names in a backup set; GetFarmConfigFile fetches one of them by
	    /// name.
	    /// </summary>
	    public List<string> GetFarmConfigFileList(Guid backupSetGuid)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.GetFarmConfigFileList(backupSetGuid);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Returns one file's full content as a byte array in a single response.
	    /// </summary>
	    public byte[] GetFarmConfigFile(Guid backupSetGuid, string filename, Guid farmId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.GetFarmConfigFile(backupSetGuid, filename, farmId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// The Guid names a request whose schedules are left out of the returned map; the nested
	    /// dictionary groups schedules by component and backup type.
	    /// </summary>
	    public Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> GetScheduledVssComponents(Guid excludeRequestGuid)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.GetScheduledVssComponents(excludeRequestGuid);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Fire-and-forget overload that returns nothing. The overload below can also hand back a
	    /// Guid.
	    /// </summary>
	    public void RunSchedule(int scheduleId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            this.service.RunSchedule(scheduleId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Returns a Guid. The flag tells the remote side whether to wait for the request execution
	    /// to be created before returning.
	    /// </summary>
	    public Guid RunSchedule(int scheduleId, bool waitForRequestExecCreation)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.RunSchedule(scheduleId, waitForRequestExecCreation);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Looks up the request name belonging to a schedule id.
	    /// </summary>
	    public string GetRequestNameForSchedule(int scheduleId)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.GetRequestNameForSchedule(scheduleId);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// The escalation details come back through the out value, set by the remote call alongside
	    /// the bool.
	    /// </summary>
	    public bool WillDiffScheduledRunBeEscalated(int scheduleId, out BackupEscalationInfo reason)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.WillDiffScheduledRunBeEscalated(scheduleId, out reason);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

	    /// <summary>
	    /// Answered by the remote service from its records for the host name.
	    /// </summary>
	    public bool IsBackupServiceRegisteredWithMultipleFarms(string hostname)
	    {
	        try
	        {
	            this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
	            return this.service.IsBackupServiceRegisteredWithMultipleFarms(hostname);
	        }
	        finally
	        {
	            Broker.CleanUpRemoteChannel(this.service);
	        }
	    }

		/// <summary>
		/// Used by GetProxy to check reachability and also callable directly. The first attempt
		/// passes 60 in the position other methods use for a named timeout constant. If it throws
		/// while Broker.ProviderType is WCF, the method retries each endpoint over remoting before
		/// giving up.
		/// </summary>
		public Version GetVersion()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, 60);
				return this.service.GetVersion();
			}
			catch (Exception)
			{
				// Backward compatibility check for remoting services
				if (Broker.ProviderType == SoaProviderType.WCF)
				{
					var tcpUris = new List<Uri>(this.uris.Length);
					foreach (var uri in this.uris)
					{
						var builder = new UriBuilder(uri);
						builder.Scheme = "tcp";

						tcpUris.Add(builder.Uri);
					}

					// Kept in a local rather than in the field, so the outer finally still cleans
					// the instance from the first attempt while the inner finally cleans this one.
					// Starting at null gives the inner finally a definitely assigned value even
					// when acquisition throws.
					IManagementServiceConsole remotingService = null;
					try
					{
						// Explicitly asks for the remoting provider regardless of
						// Broker.ProviderType. A version returned here becomes the method's
						// result, and both finally blocks run before it reaches the caller.
						remotingService = Broker.GetServiceInstance<IManagementServiceConsole>(tcpUris.ToArray(), SoaProviderType.Remoting);
						return remotingService.GetVersion();
					}
					catch
					{
						// Ignore it and throw the original exception
					}
					finally
					{
						// Cleanup names the remoting provider to match how this instance was
						// obtained, and it runs whether the remoting call succeeded or failed.
						Broker.CleanUpRemoteChannel(remotingService, SoaProviderType.Remoting);
					}
				}

				// Reached when the provider is not WCF or the remoting attempt failed. The bare
				// throw rethrows the first exception with its original stack trace, so callers,
				// GetProxy among them, see the first failure rather than the remoting one.
				throw;
			}
			finally
			{
				// Runs after the fallback returns and after the rethrow alike, handing the
				// instance from the first attempt to cleanup.
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// MemoryStream is disposable, and the caller receives it after this channel has been
		/// cleaned up and owns disposing it.
		/// </summary>
		public MemoryStream ArchiveServiceDebugLogs()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.ArchiveServiceDebugLogs();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Passes SharedConstants.SharePointSolutionsTimeoutSeconds when acquiring the instance, as
		/// the deploy, repair and remove calls do.
		/// </summary>
		public bool DetectSharePointSolution(SharePointSolution solution, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
				return this.service.DetectSharePointSolution(solution, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Deploys to the given site collection URLs in one remote call, under the same solution
		/// timeout constant as the detect call.
		/// </summary>
		public void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
				this.service.DeploySharePointSolution(solution, siteCollectionUrls, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Repair uses the same solution timeout constant; it returns nothing, so failure shows up
		/// only as an exception.
		/// </summary>
		public void RepairSharePointSolution(SharePointSolution solution, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
				this.service.RepairSharePointSolution(solution, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Remove shares the solution timeout and forwarding with the three calls above it.
		/// </summary>
		public void RemoveSharePointSolution(SharePointSolution solution, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
				this.service.RemoveSharePointSolution(solution, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Passes 600 when acquiring the instance, as SaveFarmProperties and RemoveFarmProperties
		/// do. The values come back as object, so callers cast them to the types they expect.
		/// </summary>
		public Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, 600);
				return this.service.GetFarmProperties(farmPropertyKeys, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Saves the dictionary in one remote call; the values have to be serializable by the
		/// transport for the call to succeed.
		/// </summary>
		public void SaveFarmProperties(IDictionary<string, object> farmProperties, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, 600);
				this.service.SaveFarmProperties(farmProperties, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Removes the listed keys for the farm in a single call, under the same 600 argument.
		/// </summary>
		public void RemoveFarmProperties(IList<string> farmPropertyKeys, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris, 600);
				this.service.RemoveFarmProperties(farmPropertyKeys, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes no arguments, so which farm it describes is decided by the remote service.
		/// </summary>
		public FarmGeneralInfo RetrieveFarmGeneralInfo()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.RetrieveFarmGeneralInfo();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same result type, but chooses the farm by name, compared however the remote service
		/// compares it.
		/// </summary>
		public FarmGeneralInfo RetrieveFarmGeneralInfoByName(string farmName)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.RetrieveFarmGeneralInfoByName(farmName);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns template names for a node, resolved remotely with the metadata and farm.
		/// </summary>
		public IList<string> GetTemplates(SpContentNode spNode, SpContentMetadata metadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetTemplates(spNode, metadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns a string-to-string map built remotely for the farm.
		/// </summary>
		public IDictionary<string, string> GetLanguages(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLanguages(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns content database names for a node in the farm.
		/// </summary>
		public IList<string> GetContentDbs(SpContentNode spNode, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetContentDbs(spNode, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The flag asks the remote side to load all managed paths instead of only those relevant
		/// to the node.
		/// </summary>
		public IList<ManagedPath> GetManagedPaths(SpContentNode spNode, bool loadAllManagedPaths, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetManagedPaths(spNode, loadAllManagedPaths, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Builds the site collections tree remotely from the metadata; the broker only returns it.
		/// </summary>
		public SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSiteCollectionsTree(metadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the SQL servers of one farm, unlike GetSQLServerInstances, which takes no farm.
		/// </summary>
		public IList<SQLServer> GetSQLServers(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSQLServers(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The dictionary maps server names to selected lists and is forwarded together with the
		/// filter as given.
		/// </summary>
		public List<SQLBackupSet> GetSQLBackupSets(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSQLBackupSets(backupSetFilter, selectedSqlServers, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The file paths and connection string are interpreted on the remote side. The flag asks
		/// it only to check the password rather than build the full sets.
		/// </summary>
		public List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string connectionString, SQLBackupPreferences backupsetPreferences, Guid farmId, bool onlyCheckPassword)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.BuildBackupSetsFromSQLFiles(bakFilesPath, connectionString, backupsetPreferences, farmId, onlyCheckPassword);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends a backup set and gets back the rebuilt set; the caller's instance and the returned
		/// one are separate serialized objects over the transport.
		/// </summary>
		public SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.RebuildSqlBackupSet(backupSet, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the web application tree for one farm.
		/// </summary>
		public SpContentTree GetWebApplicationsTree(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetWebApplicationsTree(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

        /// <summary>
        /// Loads the content of the nodes chosen by the load options and returns them as a list.
        /// </summary>
        public List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.LoadNodeContent(loadOptions, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Resolves a site URL for a node remotely from the metadata and farm.
		/// </summary>
		public string GetSiteUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSiteUrl(node, metadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Same inputs as GetSiteUrl but a different remote method, returning a link URL.
		/// </summary>
		public string GetLinkUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetLinkUrl(node, metadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Asks the remote side for the node that corresponds to the given one; what is returned
		/// when nothing matches is up to the service.
		/// </summary>
		public SpContentNode GetMatchingNode(SpContentNode spContentNode, SpContentMetadata spContentMetadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetMatchingNode(spContentNode, spContentMetadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the language code as a string produced remotely.
		/// </summary>
		public string GetSiteLanguageCode(SpContentNode spContentNode, SpContentMetadata spContentMetadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetSiteLanguageCode(spContentNode, spContentMetadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Like GetNodeBinaryContent, but the location comes from metadata instead of a connection
		/// string; the content comes back as one array.
		/// </summary>
		public byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.RetrieveNodeBinaryContent(spContentNodeId, spContentMetadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns owner names for a node as a list built remotely.
		/// </summary>
		public IList<string> GetOwnersList(SpContentNode spNode, SpContentMetadata contentMetadata, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetOwnersList(spNode, contentMetadata, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The credentials provider object is serialized to the remote side, where the
		/// accessibility check runs.
		/// </summary>
		public SqlValidationResult CheckSQLBackupSetAccessibility(ISqlConnectionDataProvider sqlCredentials, SQLBackupSet sqlBackupSet, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.CheckSQLBackupSetAccessibility(sqlCredentials, sqlBackupSet, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns each submitted user name mapped to a bool, as decided by the remote service.
		/// </summary>
		public IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.ValidateDomainUsers(usersList, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

        /// <summary>
        /// Returns nothing; any result is recorded by the remote side, and failures reach the
        /// caller as exceptions.
        /// </summary>
        public void RestoreInformation(BasicRestoreModel restoreModel, CdbPartialRestoreRequestConfig requestConfig)
        {
            try
            {
                this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
                this.service.RestoreInformation(restoreModel, requestConfig);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(this.service);
            }
        }

		/// <summary>
		/// The UNC location is checked from the remote side, using the SQL credentials supplied.
		/// </summary>
		public bool ValidateTargetLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.ValidateTargetLocation(uncLocation, sqlCredentials, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}		
		}

		/// <summary>
		/// Takes the concrete SqlCredentials type rather than the provider interface used by
		/// neighbouring calls.
		/// </summary>
		public bool IsClusterWithSql2008R2OrLower(SqlCredentials sqlCredentials, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.IsClusterWithSql2008R2OrLower(sqlCredentials, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}		
		}

		/// <summary>
		/// Returns a file location string chosen remotely, starting from the UNC location supplied.
		/// </summary>
		public string GetValidFileLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetValidFileLocation(uncLocation, sqlCredentials, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Takes the content database access data and returns a list of strings built remotely.
		/// </summary>
		public List<string> GetContentDatabaseAamInfo(SpContentMetadata cdbAccessData)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return this.service.GetContentDatabaseAamInfo(cdbAccessData);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The SQL user name and password are forwarded as plain string arguments, the same way the
		/// other arguments are.
		/// </summary>
		public List<string> GetContentDatabases(string sqlServerName, string sqlUserName, string sqlUserPassword, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.GetContentDatabases(sqlServerName, sqlUserName, sqlUserPassword, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the remote connection test result as a bool.
		/// </summary>
		public bool TestContentDBSqlConnection(ISqlConnectionDataProvider sqlConnectionDataProvider, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.TestContentDBSqlConnection(sqlConnectionDataProvider, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The file names are sent as one string; how it is split, if at all, is decided remotely.
		/// </summary>
		public bool TestSqlServerAccessToFiles(ISqlConnectionDataProvider sqlCredentials, string fileNames, CdbRestoreSourceType sourceType, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.TestSqlServerAccessToFiles(sqlCredentials, fileNames, sourceType, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Maps each database to a size in a long value, as computed remotely.
		/// </summary>
		public IDictionary<string, long> RetrieveDatabasesSize(IList<VssComponent> databaseComponents, Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.RetrieveDatabasesSize(databaseComponents, farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns string pairs describing the farm's size, built remotely.
		/// </summary>
		public Dictionary<string, string> GetFarmSizeDetails(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.GetFarmSizeDetails(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		#region MultiFarm Repository Support

		/// <summary>
		/// Takes no farm id; answered from the repository the remote service is using.
		/// </summary>
		public bool HasRepositoryFreshInstallationFarmConnection()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.HasRepositoryFreshInstallationFarmConnection();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns the remote bool as is. A false result and a thrown exception are two different
		/// outcomes for the caller.
		/// </summary>
		public bool AddFarmConnection(FarmConnectionInfo farmConnection)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.AddFarmConnection(farmConnection);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Sends the updated connection object in full.
		/// </summary>
		public bool UpdateFarmConnection(FarmConnectionInfo farmConnection)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.UpdateFarmConnection(farmConnection);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// The default of false, applied only for calls made through this class type, makes the
		/// call an activation. Passing true asks the same remote method to deactivate.
		/// </summary>
		public bool ActivateFarmConnection(Guid farmId, bool deactivate = false)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.ActivateFarmConnection(farmId, deactivate);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Returns every stored farm connection; no filtering happens here.
		/// </summary>
		public List<FarmConnectionInfo> GetAllFarmConnection()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.GetAllFarmConnection();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Removes a connection by farm id and returns the remote bool.
		/// </summary>
		public bool RemoveFarmConnection(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				return service.RemoveFarmConnection(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Forwards the farm id to a remote update of repository tables, in a single call.
		/// </summary>
		public void UpdateFarmIdOnRepositoryTables(Guid farmId)
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				service.UpdateFarmIdOnRepositoryTables(farmId);
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Triggers a remote refresh of the live server topology and returns nothing.
		/// </summary>
		public void UpdateLiveServesTopology()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				service.UpdateLiveServesTopology();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}

		/// <summary>
		/// Triggers a remote refresh of the VSS component topology through its own channel, like
		/// every other operation.
		/// </summary>
		public void UpdateVssComponentsTopology()
		{
			try
			{
				this.service = Broker.GetServiceInstance<IManagementServiceConsole>(this.uris);
				service.UpdateVssComponentsTopology();
			}
			finally
			{
				Broker.CleanUpRemoteChannel(this.service);
			}
		}
		#endregion
	}
}
