/*
 * Implements a mail-platform session against Exchange Online that reads through Microsoft Graph
 * REST calls and writes through the EWS managed API. The session must be opened first: opening
 * stores the connection and the optional impersonated user, builds the EWS client, renews the
 * token if it is near expiry and builds the Graph request configuration that every read depends
 * on. Reads format named Graph URI templates, page with $top and follow @odata.nextLink links,
 * then map the JSON to locations. Writes bind or save EWS folders and messages. One retry policy
 * wraps both paths, classifying failures and renewing the token under a process-wide lock before
 * each retry.
 */
using Brabefen.Cloud.Metrics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Platform.ExchangeOnline.Mappers;
using Brabefen.Cloud.Platform.Schema;
using Microsoft.Exchange.WebServices.Data;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Client.Streams;
using Task = System.Threading.Tasks.Task;

namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    /// <summary>
    /// Class that represents an ExchangeOnlinePlatformSession. 
    /// This class is used to communicate with the ExchangeOnline Platform.
    /// </summary>
    public class ExchangeOnlinePlatformSession : IPlatformSession
    {
        //Constants
        private const string IMPERSONATION_ERROR_MESSAGE =
            "The account does not have permission to impersonate the requested user. To resolve this you need to assign the 'Application impersonation' role to the Organization Management permission in the Exchange Online Admin Center.";

        /// <summary>
        /// Marker searched for in a 404 response body by ParseResponseException to choose which
        /// exception type the caller receives.
        /// </summary>
        private const string RESOURCE_NOT_FOUND = "ResourceNotFound";
        /// <summary>
        /// Static, so one lock is shared by every session in the process, and token renewal in
        /// RenewAccessTokenIfNeededAsync is serialized across sessions, not only within one.
        /// </summary>
        private static readonly object thisLock = new object();
        /// <summary>
        /// HTTP statuses that IsTransientException treats as permanent for Graph responses; a
        /// ResponseException with any other status, and a response present, lets the retry policy
        /// try again.
        /// </summary>
        private static List<HttpStatusCode> NonTransientStatusCodes = new List<HttpStatusCode>()
        {
            HttpStatusCode.BadRequest,
            HttpStatusCode.NotFound
        };

        /// <summary>
        /// Graph endpoint templates, keyed by name and registered with the request configuration on
        /// open. In the users(...) templates {0} is the user and {1} a folder or message id; the me
        /// templates take the folder or message id as {0}. Each template already carries a query
        /// string, so EnumerateObjectsAsync takes its ampersand branch for them. Example: User with
        /// id abc formats to v1.0/users('abc')?$select=...
        /// </summary>
        private static readonly Dictionary<string, string> GRAPHAPI_URIS = new Dictionary<string, string>
        {
			//Core URIS
			{"Users", "v1.0/users?$select=businessPhones,displayName,givenName,id,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,accountEnabled,assignedPlans"},
            {"User", "v1.0/users('{0}')?$select=businessPhones,displayName,givenName,id,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,accountEnabled,assignedPlans"},
			//Mail Folders
			{
                "Folders", "v1.0/users('{0}')/mailFolders?$select=id,displayName,childFolderCount,parentFolderId,unreadItemCount,totalItemCount&$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
            {
                "SubFolders", "v1.0/users('{0}')/mailFolders('{1}')/childFolders?$select=id,displayName,childFolderCount,parentFolderId,unreadItemCount,totalItemCount&$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
			//Messages
			{
                "Messages", "v1.0/users('{0}')/mailFolders('{1}')/messages?$select=id,sender,parentFolderId,subject,hasAttachments,createdDateTime,lastModifiedDateTime,receivedDateTime,sentDateTime,isDraft,body,isRead,importance,from,toRecipients,ccRecipients,bccRecipients,replyTo&$expand=attachments($select=size)"
            },
            {"Attachments", "v1.0/users('{0}')/messages('{1}')/attachments?$select=id,name,lastModifiedDateTime,contentType,size,isInline" },
            //Me Specific 
            {
                "MyFolders", "v1.0/me/mailFolders?$select=id,displayName,childFolderCount,parentFolderId,unreadItemCount,totalItemCount&$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
            {
                "MyFolder", "v1.0/me/mailFolders/{0}?$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
            {
                "UserFolder", "v1.0/users('{0}')/mailFolders/{1}?$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
            {
                "MySubFolders", "v1.0/me/mailFolders('{0}')/childFolders?$select=id,displayName,childFolderCount,parentFolderId,unreadItemCount,totalItemCount&$expand=singleValueExtendedProperties($filter=id eq 'SystemTime 0x3008' or id eq 'SystemTime 0x3007')"
            },
            {
                "MyMessagesInFolder", "v1.0/me/mailFolders('{0}')/messages?$select=id,sender,parentFolderId,subject,hasAttachments,createdDateTime,lastModifiedDateTime,receivedDateTime,sentDateTime,isDraft,body,isRead,importance,from,toRecipients,ccRecipients,bccRecipients,replyTo&$expand=attachments($select=size)"
            },
            {
                "MyMessage", "v1.0/me/messages/{0}?$expand=attachments($select=size)"
            },
            {
                "UserMessage", "v1.0/users('{0}')/messages/{1}?$expand=attachments($select=size)"
            },
            {"MyAttachments", "v1.0/me/messages('{0}')/attachments?$select=id,name,lastModifiedDateTime,contentType,size,isInline" },
            {
                "Search", "v1.0/me/messages?$filter={0}"
            }
        };

        /// <summary>
        /// Default Graph base address, used only when the ExchangeGraphApiUri app setting is
        /// absent.
        /// </summary>
        private const string GRAPH_API_URL = @"https://graph.microsoft.com/";

        /// <summary>
        /// Set from the constructor argument and used only to refresh the connection's access
        /// token.
        /// </summary>
        private ExchangeOnlinePlatform _platform;
        /// <summary>
        /// EWS client used for every write, download and folder-name lookup. It is rebuilt on each
        /// open, so its impersonation matches the user passed to OpenImpersonatedAsync.
        /// </summary>
        private ExchangeService _exchangeService;

        /// <summary>
        /// Built by OpenImpersonatedAsync from the connection's Graph token and the issuer's client
        /// credentials. It holds the base URI and the template table that every Graph read formats
        /// against, so it must exist before any read.
        /// </summary>
        private RequestConfig _requestConfig;
        private IRequestHandler _handler;
        /// <summary>
        /// Current connection. RenewAccessTokenIfNeededAsync may replace it with a reloaded or
        /// refreshed copy, so the EWS lambdas read the token from this field on every attempt
        /// instead of caching it.
        /// </summary>
        private ICloudConnection _cn;
        /// <summary>
        /// Empty means the session acts for the connection's own account and uses the me templates.
        /// Otherwise it is the principal name impersonated in EWS and formatted into the users(...)
        /// templates.
        /// </summary>
        private string _asUser = string.Empty;

        /// <summary>
        /// A single policy wraps both EWS calls and Graph requests; its transient check and
        /// pre-retry token renewal are attached in the constructor.
        /// </summary>
        private readonly IRetryPolicy _retry;
        private readonly ITraceEventProvider _logger;

        private readonly ICloudConnectionIssuerRepository _connectionIssuer;
        private readonly ICloudConnectionRepository _connectionRepository;
        /// <summary>
        /// Mapper pair for Graph JSON: the list mapper handles collection responses, and the single
        /// mapper handles the one-object responses in RequestObjectAsync.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _graphApiJsonToLocationsMapper;
        private IMapper<JsonString, ILocation> _graphApiJsonToLocationMapper;

        private readonly IMetricServiceClient _metricClient;

        /// <summary>
        /// Default EWS endpoint, used only when the ExchangeServiceUri app setting is absent.
        /// </summary>
        private const string EXCHANGE_SERVICE_URL = @"https://outlook.office365.com/EWS/Exchange.asmx";

        public ExchangeOnlinePlatformSession(IPlatform exchangeOnlinePlatform, IRetryFactory retryFactory,
            IMetricServiceClient metricClient, ICloudConnectionRepository connectionRepository,
            ICloudConnectionIssuerRepository connectionIssuer, ITraceEventProvider logger)
        {
            // The injected services are checked here, so a missing one fails at construction
            // rather than during the first platform call.
            Guard.ArgumentNotNull(retryFactory, nameof(retryFactory));
            Guard.ArgumentNotNull(metricClient, nameof(metricClient));
            Guard.ArgumentNotNull(logger, nameof(logger));
            Guard.ArgumentNotNull(connectionIssuer, nameof(connectionIssuer));
            Guard.ArgumentNotNull(connectionRepository, nameof(connectionRepository));

            this._platform = exchangeOnlinePlatform as ExchangeOnlinePlatform;

            _graphApiJsonToLocationsMapper = new ILocationsFromGraphApiJson();
            _graphApiJsonToLocationMapper = new ILocationFromGraphApiJson();
            // The policy is named after this class. The count and the time spans are handed to the
            // retry factory, which defines how they are applied.
            _retry = retryFactory.GetRetryPolicy(nameof(ExchangeOnlinePlatformSession), 5, TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));

            // Both handlers must be attached before any call runs. OnIsTransient decides which
            // failures are retried, and BeforeRetry renews the token before each new attempt.
            _retry.OnBeforeRetry += BeforeRetry;
            _retry.OnIsTransient += OnIsTransient;
            this._metricClient = metricClient;
            this._logger = logger;
            this._connectionRepository = connectionRepository;
            this._connectionIssuer = connectionIssuer;
        }

        public event ContentRejectionHandler OnContentRejected;

        public PlatformType PlatformType => PlatformType.ExchangeOnline;

        #region Session Methods

        /// <summary>
        /// Opening without a user is the same as opening impersonated as an empty user, which
        /// selects the me endpoints and leaves EWS without impersonation.
        /// </summary>
        public async Task<bool> OpenAsync(ICloudConnection cn)
        {
            return await OpenImpersonatedAsync(cn, string.Empty).ConfigureAwait(false);
        }

        public async Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));

            // Inactive and incomplete connections are rejected before any state is stored, so a
            // failed open leaves the previous connection and user in place.
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not open deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException(
                    "Can not open unauthorized connection. Please authorize connection before acting on it");
            }

            // Both fields must be set before InitializeExchangeService, which reads _asUser to
            // decide on impersonation, and before token renewal, which reloads the connection by
            // the id in _cn.
            this._cn = cn;
            this._asUser = asUser;

            InitializeExchangeService();

            // Runs before the request configuration is built, so the Graph token read below comes
            // from the possibly refreshed connection in _cn rather than from the argument.
            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);
            var issuer = _connectionIssuer.FindIssuerById(cn.Issuer);

            // The access token is the connection's Graph token property, and the client id and
            // secret come from the issuer found for the connection. The base URI falls back to the
            // public Graph address when the app setting is missing.
            _requestConfig = new RequestConfig(new Uri(System.Configuration.ConfigurationManager.AppSettings["ExchangeGraphApiUri"] ?? GRAPH_API_URL))
            {
                AccessToken = _cn.Properties[Constants.GraphToken],
                RefreshToken = _cn.RefreshToken,
                ClientId = issuer.RegisteredClientId,
                ClientSecret = issuer.RegisteredClientSecret
            };

            // Registers the template table so that GetUri can resolve names such as Users or
            // MyFolders.
            _requestConfig.AddApiUris(GRAPHAPI_URIS);
            this._handler = new RequestHandler();
            // A new handler is created on each open, and its authorize hook stamps the request
            // config's token on outgoing requests.
            this._handler.OnAuthorize += Handler_OnAuthorize;

            return true;
        }

        /// <summary>
        /// Null requests are ignored. Other requests get the token that was stored in the request
        /// config when the session was opened.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
            {
                args.Request.Authorization = _requestConfig.AccessToken;
            }
        }

        /// <summary>
        /// Dispatches on the container. Null, or a folder whose resource type is a user, lists the
        /// top-level folders. Any other folder lists its subfolders followed by its messages, and
        /// an email message lists its attachments. Any other container type leaves the result null.
        /// Every page is followed to the end, so limit is only the page size of each request.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = WellKnownRelations.CHILDREN)
        {
            IList<ILocation> results = null;

            try
            {
                if (container == null)
                {
                    results = await EnumerateFoldersAsync(limit).ConfigureAwait(false);
                }
                else if (container is CloudFolder)
                {
                    if (container.ResourceType == PlatformResourceType.ExchangeOnlineUser)
                    {
                        results = await EnumerateFoldersAsync(limit).ConfigureAwait(false);
                    }
                    else
                    {
                        results = await EnumerateSubFoldersAsync(container.Id, limit).ConfigureAwait(false);
                    }
                }
                else if (container is CloudEmailMessage)
                {
                    results = await EnumerateAttachmentsAsync(container).ConfigureAwait(false);
                }
            }
            catch (ResponseException<List<ILocation>> ex)
            {
                this._logger.TraceError(ex);
                // Graph response failures are translated by ParseResponseException. Other
                // exceptions are logged and rethrown unchanged.
                throw ParseResponseException(ex);
            }
            catch (Exception e)
            {
                this._logger.TraceError(e);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Pulls every page of users, following the continuation link until none is returned. With
        /// fetchActiveOnly, users whose IsActive is false are dropped page by page. Example: pages
        /// of 100 and 40 users containing 3 inactive ones give 137 results. Each resource is cast
        /// to CloudUser, so the mapper must produce that type.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            var results = new List<ILocation>();
            IContinuableList<ILocation> sublist = null;

            do
            {
                // The first pass sends an empty token, which makes the private overload use the
                // Users template. Later passes send the nextLink URI.
                sublist = await EnumerateUsersAsync(limit, sublist?.ContinuationToken ?? string.Empty)
                    .ConfigureAwait(false);
                if (sublist != null && sublist.Resources != null)
                {
                    if (fetchActiveOnly)
                    {
                        sublist.Resources = sublist.Resources
                            .Where(u => ((CloudUser) u).IsActive).ToList();
                    }

                    results.AddRange(sublist.Resources);
                }
            } while (sublist != null && !string.IsNullOrEmpty(sublist.ContinuationToken));

            return results;
        }

        /// <summary>
        /// Returns one page. For a non-user folder, the first page combines that page of subfolders
        /// with every message of the folder, gathered across all message pages. Later pages,
        /// requested with a continuation token, hold subfolders only. A null container lists the
        /// top-level folders, and anything other than a folder throws NotSupportedException.
        /// </summary>
        public async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(
            ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = WellKnownRelations.CHILDREN)
        {
            IContinuableList<ILocation> results;
            try
            {
                if (container == null)
                {
                    results = await EnumerateFoldersAsync(pageSize, continuationToken).ConfigureAwait(false);
                }
                else if (container is CloudFolder)
                {
                    if (container.ResourceType == PlatformResourceType.ExchangeOnlineUser)
                    {
                        results = await EnumerateFoldersAsync(pageSize, continuationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        results = await EnumerateSubFoldersAsync(container.Id, pageSize, continuationToken).ConfigureAwait(false);
                        // Messages are fetched only when no continuation token is given, so they
                        // appear once, on the first page, and are not repeated on later folder
                        // pages.
                        var messagesInFolder = string.IsNullOrEmpty(continuationToken)
                            ? await EnumerateMessagesFromFolderAsync(container.Id, pageSize).ConfigureAwait(false)
                            : null;
                        if (messagesInFolder != null)
                        {
                            if (results == null)
                            {
                                // Fallback list so the messages still have a page to join. The
                                // cast below relies on Resources being a List, which is what
                                // EnumerateObjectsAsync returns.
                                results = new CloudResources<ILocation> { Resources = new List<ILocation>() };
                            }
                            ((List<ILocation>)results.Resources).AddRange(messagesInFolder);
                        }
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return results;
        }

        public Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int pageSize = -1, string continuationToken = "")
        {
            throw new NotImplementedException();
        }

        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null,
            int limit = -1)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Translates the query's where clause into a Graph $filter through the filter visitor,
        /// then runs one request against the Search template with the default page size. If there
        /// is no where clause or it cannot be parsed, an empty filter value is formatted in. Only
        /// the first page is returned, and the continuation link is dropped.
        /// </summary>
        public async Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null,
            int limit = -1)
        {
            string filterQuery = null;
            IPlatformFilterVisitor filterVisitor = new ExchangeOnlineFilterVisitor();

            if (query.Where != null && filterVisitor.ParseWhereString(query.Where))
            {
                filterQuery = filterVisitor.FilterWhereClause;
            }

            var searchUri = new Uri(string.Format(_requestConfig.GetUri("Search").ToString(), filterQuery));
            var result = await EnumerateObjectsAsync(searchUri, -1, null).ConfigureAwait(false);
            return result.Resources;
        }

        /// <summary>
        /// Folder, mailbox and message ids are converted to Graph form first, while user ids are
        /// used as given. Any resource type outside these four returns null.
        /// </summary>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType)
        {
            Guard.ArgumentNotNullOrEmptyString(id, nameof(id));

            ILocation result = null;

            try
            {
                switch (resourceType)
                {
                    case PlatformResourceType.ExchangeOnlineMailbox:
                    case PlatformResourceType.ExchangeOnlineFolder:
                        result = await RequestFolderAsync(id.ToGraphId()).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.ExchangeOnlineMessage:
                        result = await RequestMessageAsync(id.ToGraphId()).ConfigureAwait(false);
                        break;

                    case PlatformResourceType.ExchangeOnlineUser:
                        result = await RequestUserAsync(id).ConfigureAwait(false);
                        break;
                }
            }
            catch (ResponseException<ILocation> ex)
            {
                this._logger.TraceError(ex);
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return result;
        }

        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            return await CreateResourceAsync(toCreate, parent, shouldPreserveAuthorship: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a folder through EWS, then reads it back through Graph so the caller receives a
        /// mapped location. A missing or blank parent id puts the folder under the mailbox root. If
        /// a folder with the same name already exists, AlreadyExistsConflictException is thrown
        /// carrying that folder's Graph id, and the retry policy treats it as permanent.
        /// </summary>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent,
            bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, nameof(toCreate));
            if (string.IsNullOrWhiteSpace(toCreate.Name))
            {
                throw new ArgumentException($"{nameof(toCreate.Name)} cannot be null or empty or blank");
            }

            Folder newFolderToCreate = null;
            // The credentials are set inside the lambda so each attempt uses the Outlook token of
            // the connection as it stands after any renewal done by BeforeRetry.
            _retry.Execute(() =>
            {
                this._exchangeService.Credentials =
                    new OAuthCredentials(this._cn.Properties[Constants.OutlookToken]);

                try
                {
                    newFolderToCreate = new Folder(this._exchangeService) {DisplayName = toCreate.Name};
                    // "IPF" is the prefix for "Inter-Personal Folder"
                    // "Note" is the item type for a mailbox message
                    newFolderToCreate.FolderClass = "IPF.Note";

                    if (parent == null || string.IsNullOrWhiteSpace(parent.Id))
                    {
                        newFolderToCreate.Save(WellKnownFolderName.MsgFolderRoot);
                        return;
                    }

                    // The parent id is converted with ToEWSId before EWS sees it, mirroring the
                    // ToGraphId conversion applied on the read paths.
                    newFolderToCreate.Save(parent.Id.ToEWSId());
                }
                catch (ServiceResponseException ex)
                {
                    // The lookup searches under parent?.Id, or under the root when that is blank,
                    // and yields null when no match is found. The thrown exception ends the retry
                    // loop.
                    if (ex.ErrorCode == ServiceError.ErrorFolderExists)
                    {
                        AlreadyExistsConflictException aex = new AlreadyExistsConflictException()
                        {
                            ExistingLocationId = GetGraphFolderIdByFolderName(parent?.Id, toCreate.Name),
                            ExistingResourceType = PlatformResourceType.ExchangeOnlineFolder
                        };
                        throw aex;
                    }
                    this._logger.TraceError(ex);
                    throw;
                }
                catch (Exception e)
                {
                    this._logger.TraceError(e);
                    throw;
                }
            });
            // The new folder's EWS unique id is passed on, and RequestResourceAsync converts it to
            // Graph form. A null id would fail the id guard there.
            return await RequestResourceAsync(newFolderToCreate?.Id?.UniqueId,
                PlatformResourceType.ExchangeOnlineFolder).ConfigureAwait(false);
        }

        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            return await DeleteResourceAsync(entry, PlatformResourceDeletionType.Complete).ConfigureAwait(false);
        }

        /// <summary>
        /// Binds the entry through EWS with its id converted to EWS form, then acts according to
        /// the deletion type. Entries that are neither folders nor files are left alone. The method
        /// reports true whenever no exception is thrown.
        /// </summary>
        public async Task<bool> DeleteResourceAsync(ILocation entry,
            PlatformResourceDeletionType deletionType)
        {
            Guard.ArgumentNotNull(entry, nameof(entry));
            try
            {
                _retry.Execute(() =>
                {
                    this._exchangeService.Credentials =
                        new OAuthCredentials(this._cn.Properties[Constants.OutlookToken]);

                    if (entry is CloudFolder)
                    {
                        Folder folder =
                            Folder.Bind(this._exchangeService, entry?.Id.ToEWSId());

                        if (deletionType == PlatformResourceDeletionType.Recycle)
                        {
                            folder.Delete(DeleteMode.HardDelete);
                        }
                        else if (deletionType == PlatformResourceDeletionType.Complete)
                        {
                            folder.Delete(DeleteMode.MoveToDeletedItems);
                        }
                    }
                    else if (entry is CloudFile)
                    {
                        EmailMessage email = EmailMessage.Bind(this._exchangeService,
                            entry?.Id.ToEWSId());

                        if (deletionType == PlatformResourceDeletionType.Recycle)
                        {
                            email.Delete(DeleteMode.HardDelete);
                        }
                        else if (deletionType == PlatformResourceDeletionType.Complete)
                        {
                            //Only move to deleted folder,
                            //Needed so we can impersonate to make it completely deleted
                            Item newEmail = email.Move(WellKnownFolderName.DeletedItems);
                            // The moved message's id in Deleted Items is recorded on the entry
                            // under DeletedItemId, so the caller can reach the moved copy later.
                            entry.AddProperty("DeletedItemId", newEmail?.Id.UniqueId);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                this._logger.TraceError(e);
                throw;
            }

            return await Task.FromResult(true);
        }

        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            throw new NotImplementedException();
        }

        public Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Downloads a message's full MIME content through EWS, buffers it in a temporary stream
        /// and copies it to the target with progress reporting. A manual abort reported by the copy
        /// helper becomes a generic exception. An impersonation failure becomes
        /// ApplicationImpersonationException with the role hint.
        /// </summary>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext)
        {
            PropertySet props = new PropertySet(ItemSchema.MimeContent);

            try
            {
                // Only the MIME content property is requested, and the whole message is held in
                // memory as a byte array before the copy starts.
                byte[] mimeData = _retry.Execute(() =>
                {
                    this._exchangeService.Credentials =
                        new OAuthCredentials(this._cn.Properties[Constants.OutlookToken]);

                    EmailMessage email = EmailMessage.Bind(this._exchangeService,
                        new ItemId(fileSystemEntry.Id.ToEWSId()), props);
                    return email.MimeContent.Content;
                });

                using (var m = new TempStream(4 * 1024 * 1024))
                {
                    //We need to use a mime stream, since it has the full message data
                    m.Write(mimeData, 0, mimeData.Length);

                    // Writing leaves the position at the end, so a seekable stream is rewound for
                    // the copy to start at the first byte.
                    if (m.CanSeek && m.Position != 0)
                    {
                        m.Seek(0, SeekOrigin.Begin);
                    }

                    var result = StreamHelper.CopyStreamData(this, m, targetDataStream,
                        null,
                        progressCallback, fileSystemEntry, progressContext);
                    if (result.ResultCode == StreamHelperResultCodes.TransferAbortedManually)
                    {
                        //We have a canceled operation here
                        throw new Exception("Platform Download Error - TransferAbortedManually");
                    }
                }
            }
            catch (ServiceResponseException ex)
            {
                this._logger.TraceError(ex);
                // ErrorImpersonationFailed is classified as non-transient, and here it is replaced
                // by an exception whose message names the missing role.
                if (ex.ErrorCode == ServiceError.ErrorImpersonationFailed)
                {
                    throw new ApplicationImpersonationException(IMPERSONATION_ERROR_MESSAGE);
                }

                throw;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the async upload finishes, then returns its result.
        /// </summary>
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext)
                .GetAwaiter()
                .GetResult();
        }


        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext,
                    shouldPreserveAuthorship)
                .GetAwaiter()
                .GetResult();
        }
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext)
        {
            return await UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext,
                    shouldPreserveAuthorship: false)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a message in the mailbox from MIME data. The source stream is read fully into
        /// memory. The message is saved into the given parent folder, or into the EWS default
        /// folder when there is no parent id, and is then read back through Graph. A null result
        /// means EWS returned no id.
        /// </summary>
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(fileSystemEntry, nameof(fileSystemEntry));
            Guard.ArgumentNotNull(targetDataStream, nameof(targetDataStream));

            string createdEmailId = null;
            try
            {
                //We need to copy the data instead of sending the stream directly, because its possible that the
                //Stream is used in multiple places. We have and error where the stream is already closed if we use this stream
                var streamContent = new StreamContent(targetDataStream);
                // The whole source is read into memory here, so the retries below never touch the
                // original stream again.
                byte[] mimeContent = await streamContent.ReadAsByteArrayAsync().ConfigureAwait(false);

                // Each attempt builds a fresh message from the same byte array and sets
                // credentials from the current connection, so a retry after token renewal starts
                // clean.
                await _retry.Execute(async () =>
                {
                    this._exchangeService.Credentials =
                        new OAuthCredentials(this._cn.Properties[Constants.OutlookToken]);
                    // create Email Message
                    EmailMessage email = new EmailMessage(this._exchangeService);

                    email.MimeContent = new MimeContent("UTF-8", mimeContent);

                    //We need this to make sure we can preserve the flags in the file. This is needed because we need to be able to retrieve
                    //the original number of read/unread emails in converstions and items in folders
                    if (fileSystemEntry.Properties.ContainsKey("PidTagMessageFlags") &&
                        fileSystemEntry.Properties["PidTagMessageFlags"] != null)
                    {
                        // A key with a null or blank value is skipped, so only a real flag value
                        // is written to the integer MAPI property declared below.
                        if (!string.IsNullOrWhiteSpace(fileSystemEntry.Properties["PidTagMessageFlags"].ToString()))
                        {
                            ExtendedPropertyDefinition extendedProperty =
                                new ExtendedPropertyDefinition(
                                    0x0E07,
                                    MapiPropertyType.Integer);
                            email.SetExtendedProperty(extendedProperty,
                                fileSystemEntry.Properties["PidTagMessageFlags"]);
                        }
                    }

                    //Save the email message to the specified folderid
                    if (!string.IsNullOrEmpty(fileSystemEntry.ParentId))
                    {
                        // The parent id is converted to EWS form before the save.
                        var ewsFolderId = new Microsoft.Exchange.WebServices.Data.FolderId(
                            fileSystemEntry.ParentId.ToEWSId());
                        email.Save(ewsFolderId);
                    }
                    else
                    {
                        email.Save();
                    }

                    //We need to save the id here because the created item doesn't have it's 'new' id stored within the 
                    //created email object. We need to retrieve it later using "RequestResourceAsync"
                    createdEmailId = email.Id?.UniqueId;
                }).ConfigureAwait(false);

                // A blank id skips the Graph read-back, and the method returns null.
                if (!string.IsNullOrWhiteSpace(createdEmailId))
                {
                    return await RequestResourceAsync(createdEmailId, PlatformResourceType.ExchangeOnlineMessage).ConfigureAwait(false);
                }

                return null;
            }
            catch (ServiceResponseException ex)
            {
                this._logger.TraceError(ex);
                if (ex.ErrorCode == ServiceError.ErrorImpersonationFailed)
                {
                    throw new ApplicationImpersonationException(IMPERSONATION_ERROR_MESSAGE);
                }

                throw;
            }
            catch (Exception e)
            {
                this._logger.TraceError(e);
                throw;
            }
        }

        public Stream CreateUploadStream(CloudFile fileSystemEntry, long uploadSize)
        {
            throw new NotImplementedException();
        }

        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return UpdateResourceAsync(toRename, parent, shouldPreserveAuthorship: false);
        }
        /// <summary>
        /// Only folders can be renamed. Files throw NotSupportedException, which the generic catch
        /// logs and rethrows. Folders are bound, renamed and updated through EWS, and other types
        /// pass through untouched. The same object is returned, so the result reflects the
        /// requested name rather than a fresh read.
        /// </summary>
        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent,
            bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toRename, nameof(toRename));
            Guard.ArgumentNotNullOrEmptyString(toRename.Id, nameof(toRename.Id));
            Guard.ArgumentNotNullOrEmptyString(toRename.Name, nameof(toRename.Name));
            try
            {
                if (toRename is CloudFile)
                {
                    throw new NotSupportedException();
                }

                if (toRename is CloudFolder)
                {
                    _retry.Execute(() =>
                    {
                        this._exchangeService.Credentials =
                            new OAuthCredentials(this._cn.Properties[Constants.OutlookToken]);

                        Folder folder = Folder.Bind(this._exchangeService, toRename?.Id.ToEWSId());
                        folder.DisplayName = toRename.Name;
                        folder.Update();
                    });
                }
            }
            catch (ServiceResponseException ex)
            {
                this._logger.TraceError(ex);
                if (ex.ErrorCode == ServiceError.ErrorImpersonationFailed)
                {
                    throw new ApplicationImpersonationException(IMPERSONATION_ERROR_MESSAGE);
                }

                // A property save error on the folder is reported to the caller as a name
                // conflict.
                if (ex.ErrorCode == ServiceError.ErrorFolderSavePropertyError)
                {
                    throw new AlreadyExistsConflictException();
                }

                throw;
            }
            catch (Exception e)
            {
                this._logger.TraceError(e);
                throw;
            }

            return Task.FromResult(toRename);
        }

        public Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
        }

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<IResourceTypeDefinition>> GetTypesAsync(ILocation location,
            CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Only user enumeration and impersonation are reported as supported, and the location
        /// argument plays no part in the answer.
        /// </summary>
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location,
            PlatformCapabilities capability)
        {
            switch (capability)
            {
                case PlatformCapabilities.UserEnumeration:
                case PlatformCapabilities.Impersonation:
                    return PlatformCapabilityStatus.Supported;
                default:
                    return PlatformCapabilityStatus.NotSupported;
            }
        }

        /// <summary>
        /// This member and the security, group and role members below are not supported here and
        /// throw; most messages name the platform type.
        /// </summary>
        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType)
        {
            throw new NotImplementedException(
                $"{nameof(RequestSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }

        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException(
                $"{nameof(AddPrincipalToSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }

        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(
                $"{nameof(UpdatePrincipalInSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }

        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException(
                $"{nameof(RemovePrincipalFromSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }

        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            throw new NotImplementedException();
        }

        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            throw new NotImplementedException(
                $"{nameof(MapToPlatformRole)} is not supported in '{PlatformType}' platform");
        }

        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            throw new NotImplementedException(
                $"{nameof(MapToCloudRole)} is not supported in '{PlatformType}' platform");
        }

        #endregion

        /// <summary>
        /// Function to perform if an api call is transient
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            // The retry policy calls this hook after each failure, and the answer comes from
            // IsTransientException.
            e.Result = IsTransientException(e.Exception);
        }

        /// <summary>
        /// Classifies failures for retry. EWS errors go through the error-code table. Graph
        /// ResponseExceptions are transient only when a response is present and its status is not
        /// 400 or 404. A name conflict is never retried, and every other exception is. Example: a
        /// 503 response returns true, a 404 returns false, and a ResponseException without a
        /// response returns false.
        /// </summary>
        private bool IsTransientException(Exception exception)
        {
            if (exception is ServiceResponseException serviceResponseException)
            {
                return IsTransientServiceResponseException(serviceResponseException);
            }

            if (exception is ResponseException responseException)
            {
                return responseException.Response != null &&
                       !NonTransientStatusCodes.Contains(responseException.Response.StatusCode);
            }

            if (exception is AlreadyExistsConflictException)
            {
                return false;
            }

            // Exception types not matched above, argument and not-supported exceptions included,
            // count as transient.
            return true;
        }

        private bool IsTransientServiceResponseException(ServiceResponseException serviceResponseException)
        {
            // Codes that appear in neither list keep this default and are retried.
            var transient = true;

            // The first group is classified as permanent. It covers missing folders and items,
            // access and impersonation failures, size limits, invalid ids and arguments, and
            // existing folders.
            switch (serviceResponseException.ErrorCode)
            {
                case ServiceError.ErrorAccessDenied:
                case ServiceError.ErrorAccountDisabled:
                case ServiceError.ErrorAttachmentNestLevelLimitExceeded:
                case ServiceError.ErrorAttachmentSizeLimitExceeded:
                case ServiceError.ErrorCallerIsInvalidADAccount:
                case ServiceError.ErrorCannotDeleteObject:
                case ServiceError.ErrorCannotUseFolderIdForItemId:
                case ServiceError.ErrorCannotUseItemIdForFolderId:
                case ServiceError.ErrorCorruptData:
                case ServiceError.ErrorCreateItemAccessDenied:
                case ServiceError.ErrorCreateManagedFolderPartialCompletion:
                case ServiceError.ErrorCrossSiteRequest:
                case ServiceError.ErrorDataSizeLimitExceeded:
                case ServiceError.ErrorDuplicateUserIdsSpecified:
                case ServiceError.ErrorFolderCorrupt:
                case ServiceError.ErrorFolderExists:
                case ServiceError.ErrorFolderNotFound:
                case ServiceError.ErrorFolderPropertRequestFailed:
                case ServiceError.ErrorFolderSave:
                case ServiceError.ErrorFolderSaveFailed:
                case ServiceError.ErrorFolderSavePropertyError:
                case ServiceError.ErrorImpersonationFailed:
                case ServiceError.ErrorInboxRulesValidationError:
                case ServiceError.ErrorIncorrectSchemaVersion:
                case ServiceError.ErrorIndividualMailboxLimitReached:
                case ServiceError.ErrorInternalServerError:
                case ServiceError.ErrorInvalidArgument:
                case ServiceError.ErrorInvalidAttachmentSubfilter:
                case ServiceError.ErrorInvalidClientSecurityContext:
                case ServiceError.ErrorInvalidExcludesRestriction:
                case ServiceError.ErrorInvalidExtendedProperty:
                case ServiceError.ErrorInvalidFreeBusyViewType:
                case ServiceError.ErrorInvalidGetSharingFolderRequest:
                case ServiceError.ErrorInvalidIdMalformedEwsLegacyIdFormat:
                case ServiceError.ErrorInvalidIdStoreObjectIdTooLong:
                case ServiceError.ErrorInvalidIdTooManyAttachmentLevels:
                case ServiceError.ErrorInvalidInternetHeaderChildNodes:
                case ServiceError.ErrorInvalidItemForOperationExpandDL:
                case ServiceError.ErrorInvalidMergedFreeBusyInterval:
                case ServiceError.ErrorInvalidNameForNameResolution:
                case ServiceError.ErrorInvalidPagingMaxRows:
                case ServiceError.ErrorInvalidPercentCompleteValue:
                case ServiceError.ErrorInvalidPermissionSettings:
                case ServiceError.ErrorInvalidPropertySet:
                case ServiceError.ErrorInvalidPropertyUpdateSentMessage:
                case ServiceError.ErrorInvalidProxySecurityContext:
                case ServiceError.ErrorInvalidRetentionTagIdGuid:
                case ServiceError.ErrorInvalidServerVersion:
                case ServiceError.ErrorInvalidSharingData:
                case ServiceError.ErrorInvalidSIPUri:
                case ServiceError.ErrorInvalidSubfilterType:
                case ServiceError.ErrorInvalidUserSid:
                case ServiceError.ErrorInvalidWatermark:
                case ServiceError.ErrorItemNotFound:
                case ServiceError.ErrorItemPropertyRequestFailed:
                case ServiceError.ErrorItemSave:
                case ServiceError.ErrorItemSavePropertyError:
                case ServiceError.ErrorLegacyMailboxFreeBusyViewTypeNotMerged:
                case ServiceError.ErrorMailboxDataArrayEmpty:
                case ServiceError.ErrorMailboxFailover:
                case ServiceError.ErrorMailboxHoldNotFound:
                case ServiceError.ErrorMailboxLogonFailed:
                case ServiceError.ErrorMailRecipientNotFound:
                case ServiceError.ErrorManagedFolderNotFound:
                case ServiceError.ErrorManagedFoldersRootFailure:
                case ServiceError.ErrorMeetingSuggestionGenerationFailed:
                case ServiceError.ErrorMissingInformationEmailAddress:
                case ServiceError.ErrorMissingInformationReferenceItemId:
                case ServiceError.ErrorMissingInformationSharingFolderId:
                case ServiceError.ErrorMissingRecipients:
                case ServiceError.ErrorMissingUserIdInformation:
                case ServiceError.ErrorNameResolutionNoResults:
                case ServiceError.ErrorNoFreeBusyAccess:
                case ServiceError.ErrorNonPrimarySmtpAddress:
                case ServiceError.ErrorNoPropertyTagForCustomProperties:
                case ServiceError.ErrorPasswordExpired:
                case ServiceError.ErrorRestrictionTooComplex:
                case ServiceError.ErrorSearchFolderNotInitialized:
                case ServiceError.ErrorToFolderNotFound:
                case ServiceError.ErrorTokenSerializationDenied:
                case ServiceError.ErrorTooManyObjectsOpened:
                case ServiceError.ErrorUnsupportedCulture:
                case ServiceError.ErrorUserNotUnifiedMessagingEnabled:
                case ServiceError.ErrorWorkingHoursXmlMalformed:
                case ServiceError.ErrorWrongServerVersion:
                    transient = false;
                    break;
                // The second group, which includes connection, availability and token-expiry
                // codes, is retried. It gives the same answer as the default and only makes these
                // codes explicit.
                case ServiceError.ErrorADUnavailable:
                case ServiceError.ErrorClientDisconnected:
                case ServiceError.ErrorConnectionFailed:
                case ServiceError.ErrorEventNotFound:
                case ServiceError.ErrorExceededConnectionCount:
                case ServiceError.ErrorInternalServerTransientError:
                case ServiceError.ErrorInvalidAttachmentId:
                case ServiceError.ErrorInvalidContactEmailAddress:
                case ServiceError.ErrorItemCorrupt:
                case ServiceError.ErrorMailboxStoreUnavailable:
                case ServiceError.ErrorNoCalendar:
                case ServiceError.ErrorNotSupportedSharingMessage:
                case ServiceError.ErrorProxyTokenExpired:
                case ServiceError.ErrorReadEventsFailed:
                case ServiceError.ErrorSharingNoExternalEwsAvailable:
                case ServiceError.ErrorSharingSynchronizationFailed:
                case ServiceError.ErrorUnableToGetUserOofSettings:
                case ServiceError.ErrorWrongServerVersionDelegate:
                    transient = true;
                    break;
            }

            return transient;
        }

        /// <summary>
        /// Function that is performed before the retry operation.
        /// Mostly used to refresh the access token for any consequtive mess ups.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async Task BeforeRetry(object sender, OnBeforeRetryEventArgs e)
        {
            // Renewal needs a connection, so a retry attempted before OpenImpersonatedAsync stored
            // one fails on this guard.
            Guard.ArgumentNotNull(this._cn, nameof(this._cn));
            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only when a refresh happened. A token with more than five minutes left is
        /// kept. Otherwise the connection is reloaded from the repository in case another session
        /// already refreshed it, and only if that copy is also near expiry is the platform asked to
        /// refresh; the result is then saved. Example: with expiry at 10:00 UTC and now 09:54 the
        /// token is kept, since 09:55 is later; at 09:56 it is refreshed.
        /// </summary>
        private Task<bool> RenewAccessTokenIfNeededAsync()
        {
            // The whole check, reload and refresh sequence runs under the static lock, so two
            // sessions never refresh the same connection at the same time.
            lock (thisLock)
            {
                Guard.ArgumentNotNull(this._cn, nameof(this._cn));
                if (!string.IsNullOrEmpty(this._cn.AccessToken))
                {
                    if (this._cn.ExpiryDate.Subtract(TimeSpan.FromMinutes(5)) > DateTime.UtcNow)
                    {
                        return Task.FromResult(false);
                    }
                }

                // Replaces _cn with the stored copy, so later token reads, including the
                // credentials set inside retry lambdas, see it.
                this._cn = this._connectionRepository.FindConnectionById(this._cn.Id);
                if (!string.IsNullOrEmpty(this._cn.AccessToken))
                {
                    if (this._cn.ExpiryDate.Subtract(TimeSpan.FromMinutes(5)) > DateTime.UtcNow)
                    {
                        return Task.FromResult(false);
                    }
                }

                // FYI: Waiting on access token due to the inside async client.Get()
                this._cn = this._platform.RefreshAccessTokenAsync(this._cn).Result;
                // The refreshed connection is persisted so other sessions reloading by id pick up
                // the new token.
                this._connectionRepository.UpdateConnection(this._cn);

                return Task.FromResult(true);
            }
        }


        /// <summary>
        /// Get the id of a folder based on it's name
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private string GetGraphFolderIdByFolderName(string parentId, string folderName)
        {
            // Looks up at most one folder whose display name equals the given name, directly under
            // the parent or under the mailbox root when the parent id is blank. It returns the
            // folder's id in Graph form, or null when none matches.
            string folderToReturn = _retry.Execute(() =>
            {
                var folderView = new FolderView(1)
                {
                    PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName),
                    Traversal = FolderTraversal.Shallow
                };

                FindFoldersResults results = null;

                // Matches on exact display name, and the traversal is shallow, so a folder with
                // the same name deeper in the tree is not found.
                var searchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, folderName);

                //If the folder we are searching for should be in the root
                if (string.IsNullOrWhiteSpace(parentId))
                {
                    results = this._exchangeService.FindFolders(WellKnownFolderName.MsgFolderRoot, searchFilter, folderView);
                }
                else
                {
                    results = this._exchangeService.FindFolders(parentId, searchFilter, folderView);
                }

                var foundFolder = results?.Folders?.FirstOrDefault();

                return foundFolder?.Id?.UniqueId.ToGraphId();
            });

            return folderToReturn;
        }

        /// <summary>
        /// The first call uses the Users template. Later calls pass the nextLink URI straight
        /// through as the request address.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateUsersAsync(int limit, string continuationToken)
        {
            Uri requestUri = null;
            if (string.IsNullOrEmpty(continuationToken))
            {
                requestUri = new Uri(_requestConfig.GetUri("Users").ToString());
            }
            else
            {
                requestUri = new Uri(continuationToken);
            }

            return await EnumerateObjectsAsync(requestUri, limit, continuationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Get User
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private async Task<ILocation> RequestUserAsync(string id)
        {
            // The id is formatted into the User template as given, with no id conversion.
            var requestUri = new Uri(string.Format(_requestConfig.GetUri("User").ToString(), id));
            return await RequestObjectAsync(requestUri);
        }

        /// <summary>
        /// Get email message
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private async Task<ILocation> RequestMessageAsync(string id)
        {
            Uri requestUri = null;
            // Without an impersonated user, the me message template is used. Otherwise the user
            // and the message id fill the users(...) template.
            if (string.IsNullOrEmpty(this._asUser))
            {
                requestUri = new Uri(string.Format(_requestConfig.GetUri("MyMessage").ToString(), id));
            }
            else
            {
                requestUri = new Uri(string.Format(_requestConfig.GetUri("UserMessage").ToString(), this._asUser, id));
            }

            return await RequestObjectAsync(requestUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Get Folder
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private async Task<ILocation> RequestFolderAsync(string id)
        {
            Uri requestUri = null;

            // Same choice as for messages: the me template without a user, the users(...) template
            // with one.
            if (string.IsNullOrWhiteSpace(this._asUser))
            {
                requestUri = new Uri(string.Format(_requestConfig.GetUri("MyFolder").ToString(), id.ToGraphId()));
            }
            else
            {
                requestUri = new Uri(string.Format(_requestConfig.GetUri("UserFolder").ToString(), this._asUser, id.ToGraphId()));
            }

            return await RequestObjectAsync(requestUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Request object from ExchangeOnline with given uri
        /// </summary>
        /// <param name="requestUri"></param>
        /// <returns></returns>
        private async Task<ILocation> RequestObjectAsync(Uri requestUri)
        {
            //Make WebRequest
            IRequest request = new Core.Web.Request(requestUri)
                .Method(HttpMethod.Get)
                .Authorization(_cn.Properties[Constants.GraphToken]);

            // The Graph token is read from the current connection here rather than from the
            // request config, and the call runs under the shared retry policy. ThrowOnError turns
            // a failed response into an exception before mapping.
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();

            //Map response
            return response.ParseResults<ILocation>(_graphApiJsonToLocationMapper).ResponseObject;
        }

        /// <summary>
        /// Enumerate all folders. Usually the "root" folders, for example Inbox etc,
        /// Or all directories that belong to the current user
        /// </summary>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateFoldersAsync(int limit = -1)
        {
            // Follows continuation links until none remains and gathers every page, so limit sets
            // the size of each page, not the total.
            var results = new List<ILocation>();
            IContinuableList<ILocation> sublist = null;

            do
            {
                sublist = await EnumerateFoldersAsync(limit, sublist?.ContinuationToken ?? string.Empty)
                    .ConfigureAwait(false);

                if (sublist != null && sublist.Resources != null)
                {
                    results.AddRange(sublist.Resources);
                }
            } while (sublist != null && !string.IsNullOrEmpty(sublist.ContinuationToken));


            return results;
        }

        /// <summary>
        /// With no token, the start URI depends on scope. A tenant-scoped connection with an
        /// impersonated user lists that user's folders, a tenant-scoped one without a user lists
        /// users instead, and other connections list the signed-in account's folders. With a token,
        /// the nextLink URI is used as it is.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateFoldersAsync(int limit, string continuationToken)
        {
            Uri requestUri = null;
            if (string.IsNullOrEmpty(continuationToken))
            {
                if (this._cn.TenantScoped)
                {
                    if (!string.IsNullOrEmpty(this._asUser))
                    {
                        requestUri = new Uri(string.Format(_requestConfig.GetUri("Folders").ToString(), this._asUser));
                    }
                    else
                    {
                        requestUri = new Uri(_requestConfig.GetUri("Users").ToString());
                    }
                }
                else
                {
                    requestUri = new Uri(string.Format(_requestConfig.GetUri("MyFolders").ToString()));
                }
            }
            else
            {
                requestUri = new Uri(continuationToken);
            }

            return await EnumerateObjectsAsync(requestUri, limit, continuationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Enumerate subfolders and emails in folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateSubFoldersAsync(string folderId, int limit = -1)
        {
            // Gathers all subfolder pages first, then appends every message in the folder, so
            // subfolders always come before messages in the result.
            var results = new List<ILocation>();
            IContinuableList<ILocation> sublist = null;

            do
            {
                sublist = await EnumerateSubFoldersAsync(folderId, limit, sublist?.ContinuationToken ?? string.Empty)
                    .ConfigureAwait(false);

                if (sublist != null && sublist.Resources != null)
                {
                    results.AddRange(sublist.Resources);
                }
            } while (sublist != null && !string.IsNullOrEmpty(sublist.ContinuationToken));

            var messagesInFolder = await EnumerateMessagesFromFolderAsync(folderId, limit).ConfigureAwait(false);
            if (messagesInFolder != null)
            {
                results.AddRange(messagesInFolder);
            }

            return results;
        }


        /// <summary>
        /// Tenant-scoped connections use the users(...) template filled with _asUser, and others
        /// use the me template. In both cases the folder id is converted to Graph form.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateSubFoldersAsync(string folderId, int limit, string continuationToken)
        {
            Uri requestUri = null;
            if (string.IsNullOrEmpty(continuationToken))
            {
                if (this._cn.TenantScoped)
                {
                    requestUri = new Uri(string.Format(_requestConfig.GetUri("SubFolders").ToString(), this._asUser, folderId.ToGraphId()));
                }
                else
                {
                    requestUri = new Uri(string.Format(_requestConfig.GetUri("MySubFolders").ToString(), folderId.ToGraphId()));
                }
            }
            else
            {
                requestUri = new Uri(continuationToken);
            }

            return await EnumerateObjectsAsync(requestUri, limit, continuationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Get Emails from folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateMessagesFromFolderAsync(string folderId, int limit = -1)
        {
            // Collects every page of messages in the folder by following nextLink until it comes
            // back empty.
            var results = new List<ILocation>();
            IContinuableList<ILocation> sublist = null;

            do
            {
                sublist = await EnumerateMessagesFromFolderAsync(folderId, limit, sublist?.ContinuationToken ?? string.Empty).ConfigureAwait(false);

                if (sublist != null && sublist.Resources != null)
                {
                    results.AddRange(sublist.Resources);
                }
            } while (sublist != null && !string.IsNullOrEmpty(sublist.ContinuationToken));

            return results;
        }

        /// <summary>
        /// Get Emails from folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="continuationToken"></param>
        /// <returns></returns>
        private async Task<IContinuableList<ILocation>> EnumerateMessagesFromFolderAsync(string folderId, int limit, string continuationToken)
        {
            // Template choice follows scope as for subfolders: Messages with _asUser for
            // tenant-scoped connections, MyMessagesInFolder otherwise, with the folder id in Graph
            // form.
            Uri requestUri = null;

            if (string.IsNullOrEmpty(continuationToken))
            {
                if (this._cn.TenantScoped)
                {
                    requestUri = new Uri(string.Format(_requestConfig.GetUri("Messages").ToString(),
                        this._asUser, folderId.ToGraphId()));
                }
                else
                {
                    requestUri = new Uri(string.Format(_requestConfig.GetUri("MyMessagesInFolder").ToString(),
                        folderId.ToGraphId()));
                }
            }
            else
            {
                requestUri = new Uri(continuationToken);
            }

            return await EnumerateObjectsAsync(requestUri, limit, continuationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Enumerate Attachments in email
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateAttachmentsAsync(ILocation parent)
        {
            // The parent must be a CloudEmailMessage, and its ParentUsername fills the user slot
            // of the Attachments template. One request is made with no page size and no
            // continuation, so only the first page returned by Graph is read.
            var email = (CloudEmailMessage) parent;
            var results = new List<ILocation>();

            var request = new Core.Web.Request(new Uri(
                    string.Format(_requestConfig.GetUri("Attachments").ToString(),
                        email.ParentUsername, parent.Id.ToGraphId())))
                .Method(HttpMethod.Get)
                .Authorization(_requestConfig.AccessToken);

            var response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry)
                .ConfigureAwait(false);
            response.ThrowOnError();
            response = response.ParseResults(_graphApiJsonToLocationsMapper);

            if (response.ResponseObject != null)
            {
                results.AddRange(response.ResponseObject);
            }

            return results;
        }

        /// <summary>
        /// Performs one Graph GET and returns one page. A limit of -1 becomes the default record
        /// limit. On a first call $top is appended, after ? when the URI has no query and after
        /// &amp; when it has one. On later calls the continuation URI is sent unchanged, since it
        /// already carries the paging state. Example: limit 50 and .../users?$select=id become
        /// .../users?$select=id&amp;$top=50.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateObjectsAsync(Uri requestUri, int limit,
            string continuationToken)
        {
            if (limit == -1)
            {
                limit = Constants.DefaultRecordsLimit;
            }

            var results = new List<ILocation>();
            string nextPageLink = null;

            IRequest request;

            //If the continuation token is empty, then it is the first call. Continuation tokens are always URI links from the API
            if (string.IsNullOrWhiteSpace(continuationToken))
            {
                //And if the requestUri is empty, we dont have a where clause, If we have a where clause we have to add the $top as a query string in the current query string
                if (string.IsNullOrWhiteSpace(requestUri.Query))
                {
                    request = new Core.Web.Request(new Uri(string.Format("{0}?$top={1}", requestUri.AbsoluteUri, limit.ToString())));
                }
                else
                {
                    request = new Core.Web.Request(new Uri(string.Format("{0}&$top={1}", requestUri.AbsoluteUri, limit.ToString())));
                }
            }
            //If the continuation token isnt empty, use it as the rquest URI
            else
            {
                request = new Core.Web.Request(requestUri);
            }

            // Authorization uses the request config token fixed at open time.
            request
                .Method(HttpMethod.Get)
                .Authorization(_requestConfig.AccessToken);


            var response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry)
                .ConfigureAwait(false);
            response.ThrowOnError();


            Dictionary<string, object> jsonAsDictionary = null;

            // An empty body skips parsing, which leaves no next link and ends the caller's paging
            // loop.
            if (!string.IsNullOrEmpty(response.ContentString))
            {
                // MaxJsonLength is raised to Int32.MaxValue because the serializer otherwise
                // rejects large bodies, such as message pages that include full bodies. The body
                // is parsed here only to find the next link; the mapper parses it again below.
                jsonAsDictionary = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(response.ContentString);
            }

            // A missing nextLink leaves the token null, which stops every paging loop in this
            // class.
            if (jsonAsDictionary != null && jsonAsDictionary.ContainsKey("@odata.nextLink"))
            {
                nextPageLink = jsonAsDictionary["@odata.nextLink"].ToString();
            }

            response = response.ParseResults(_graphApiJsonToLocationsMapper);

            if (response.ResponseObject != null)
            {
                results.AddRange(response.ResponseObject);
            }

            // Resources is a List here, which EnumerateResourceWithContinuationAsync relies on
            // when it appends messages.
            return new CloudResources<ILocation>()
            {
                Resources = results,
                ContinuationToken = nextPageLink,
            };
        }

        /// <summary>
        /// Parse response
        /// </summary>
        /// <param name="ex"></param>
        private Exception ParseResponseException<T>(ResponseException<T> ex) where T : class
        {
            // Only a 404 with a response is translated. A body containing the resource-not-found
            // marker becomes AccessDeniedException, and any other 404 becomes
            // ResourceNotFoundException. In all other cases the original exception is returned for
            // the caller to throw.
            if (ex.Response != null)
            {
                switch (ex.Response.StatusCode)
                {
                    case HttpStatusCode.NotFound:
                        if (!string.IsNullOrEmpty(ex.Response.ContentString) &&
                            ex.Response.ContentString.Contains(RESOURCE_NOT_FOUND))
                        {
                            return new AccessDeniedException(ex.Message, ex);
                        }

                        return new ResourceNotFoundException(ex.Message, ex);
                }
            }

            return ex;
        }

        /// <summary>
        /// Builds a new EWS client for the Exchange 2013 schema at the configured or default
        /// endpoint, with all tracing enabled. When a user is set, every EWS call is made as that
        /// principal name through impersonation.
        /// </summary>
        private void InitializeExchangeService()
        {
            _exchangeService = new ExchangeService(ExchangeVersion.Exchange2013);
            _exchangeService.Url = new Uri(System.Configuration.ConfigurationManager.AppSettings["ExchangeServiceUri"] ?? EXCHANGE_SERVICE_URL);

            _exchangeService.TraceEnabled = true;
            _exchangeService.TraceFlags = TraceFlags.All;

            if (!string.IsNullOrWhiteSpace(this._asUser))
            {
                _exchangeService.ImpersonatedUserId =
                    new ImpersonatedUserId(ConnectingIdType.PrincipalName, this._asUser);
            }
        }
    }
}
