/*
 * Handles stored-file entries and file content for the tenant of the current caller. The entry
 * methods turn their input into an IHierarchicalStorage and pass it to a repository the factory
 * builds for _userContext.CurrentTenant. The file methods send a stream through the "zip;crypto"
 * marshalling pipeline and a file storage provider for that same tenant. The tenant is read on
 * every call, not in the constructor, so one instance works for whichever tenant is current. Apart
 * from the injected dependencies, no state is kept between calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using AutoMapper;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.Marshalling;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Services
{
    public class HierarchicalStorageService : IHierarchicalStorageService
    {
        private readonly IHierarchicalStorageRepositoryFactory _hierarchicalStorageRepositoryFactory;
        private readonly IMapper _mapper;
        private readonly IUserContextProvider _userContext;
        private readonly IFileStorageFactory _fileStorageFactory;
        private readonly IMarshallingPipelineFactory _pipelineFactory;

        public HierarchicalStorageService(
            IHierarchicalStorageRepositoryFactory hierarchicalStorageRepositoryFactory,
            IMapper mapper,
            IUserContextProvider userContext,
            IFileStorageFactory fileStorageFactory,
            IMarshallingPipelineFactory pipelineFactory)
        {
            Guard.ArgumentNotNull(hierarchicalStorageRepositoryFactory, nameof(hierarchicalStorageRepositoryFactory));
            Guard.ArgumentNotNull(mapper, nameof(mapper));
            Guard.ArgumentNotNull(userContext, nameof(userContext));
            Guard.ArgumentNotNull(fileStorageFactory, nameof(fileStorageFactory));
            Guard.ArgumentNotNull(pipelineFactory, nameof(pipelineFactory));

            _hierarchicalStorageRepositoryFactory = hierarchicalStorageRepositoryFactory;
            _fileStorageFactory = fileStorageFactory;
            _pipelineFactory = pipelineFactory;
            _userContext = userContext;
            _mapper = mapper;
        }

        public async Task<IHierarchicalStorage> AddAsync(CreateHierarchicalStorageCommand command, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(command, nameof(command));

            // AutoMapper copies the command's properties by name, so Created and LastModified stay
            // unset because the command has no such properties.
            var hierarchicalStorage = _mapper.Map<IHierarchicalStorage>(command);

            // The repository is picked by the current tenant, not by the command's Tenant value,
            // and a new repository is asked for on each call.
            return await _hierarchicalStorageRepositoryFactory.CreateRepo(_userContext.CurrentTenant).AddAsync(hierarchicalStorage, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IHierarchicalStorage> GetByIdAsync(Guid id, CancellationToken cancellationToken)
        {
            // Rejects an id that still holds the default Guid, so an unset id never reaches the
            // repository.
            Guard.ArgumentNotDefaultValue(id, nameof(id));

            return await _hierarchicalStorageRepositoryFactory.CreateRepo(_userContext.CurrentTenant).GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        }

        public async Task SaveFileAsync(string filePath, Stream stream, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(filePath, nameof(filePath));
            Guard.ArgumentNotNull(stream, nameof(stream));

            // The incoming stream is only read here and is not disposed, so the caller still owns
            // it. The encoded stream is disposed once SaveStreamAsync has finished.
            using (var compositeStream = await _pipelineFactory.GetPipeline("zip;crypto").WriteAsync(stream, cancellationToken).ConfigureAwait(false))
            {
                await _fileStorageFactory.GetFileStorageProvider(_userContext.CurrentTenant).SaveStreamAsync(filePath, compositeStream, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Stream> GetFileAsync(string locationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(locationId, nameof(locationId));

            // This must name the same pipeline as SaveFileAsync so that files are decoded by the
            // marshallers that encoded them. Changing only one of the two strings leaves saved
            // files unreadable.
            var pipeLine = _pipelineFactory.GetPipeline("zip;crypto");
            // Gets the stored file for locationId from the tenant's provider and then opens it for
            // reading. The raw stream is disposed when ReadAsync's task completes, and the decoded
            // stream it returns goes to the caller undisposed.
            using (var fileStream = await (await _fileStorageFactory.GetFileStorageProvider(_userContext.CurrentTenant).GetFileAsync(locationId, cancellationToken).ConfigureAwait(false)).OpenReadAsync(cancellationToken).ConfigureAwait(false))
                return await pipeLine.ReadAsync(fileStream, cancellationToken).ConfigureAwait(false);
        }
    }
}
