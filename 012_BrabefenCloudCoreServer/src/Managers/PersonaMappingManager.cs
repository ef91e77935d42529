using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class PersonaMappingManager
    {
        private IEntityRepository<PersonaMap> _personaMapRepos;
        private IEntityRepository<PersonaMapping> _personaMappingRepos;

        /// <summary>
        /// This constructor has been maintained for backwards compatibility.  It is preferred to use the overload that
        /// takes repository instances directly.
        /// </summary>
        /// <param name="coreFactory"></param>
        [Obsolete("Please use the constructor that takes repositories directly rather than this one.", false)]
        public PersonaMappingManager(ICoreServiceFactory coreFactory)
            : this(coreFactory.GetRepository<PersonaMap>(), 
            coreFactory.GetRepository<PersonaMapping>())
        { }

        /// <summary>
        /// Creates a new instance of the persona mapping manager.
        /// </summary>
        /// <param name="personaMapRepos">
        /// An entity repository configured to access the PersonaMaps table.
        /// </param>
        /// <param name="personaMappingRepos">
        /// An entity repository configured to access the PersonaMappings table.
        /// </param>
        public PersonaMappingManager(
            IEntityRepository<PersonaMap> personaMapRepos,
            IEntityRepository<PersonaMapping> personaMappingRepos)
        {
            Guard.ArgumentNotNull(personaMapRepos, "personaMapRepos");
            Guard.ArgumentNotNull(personaMappingRepos, "personaMappingRepos");

            _personaMappingRepos = personaMappingRepos;
            _personaMapRepos = personaMapRepos;
        }

        public Task<PersonaMapping> GetAsync(Guid id)
        {
            var filterExpression = FilterBuilder.IsEqual("Id", id);

            return Task.FromResult(_personaMappingRepos.FindWhere(filterExpression).First());
        }

        public Task<PersonaMapping> CreateAsync(PersonaMapping mapping)
        {
            //Check if the brabefen user is not a duplicate user
            if (!IsAUniqueBrabefenUser(mapping))
            {
                throw new ArgumentException("'Brabefen User' should be unique inside the User Map.");
            }
            return Task.FromResult(_personaMappingRepos.Add(mapping));
        }

        public Task<PersonaMapping> UpdateAsync(PersonaMapping mapping)
        {
            //Check if the brabefen user is not a duplicate user
            if (!IsAUniqueBrabefenUser(mapping))
            {
                throw new ArgumentException("'Brabefen User' should be unique inside the User Map.");
            }

            return Task.FromResult(_personaMappingRepos.Update(mapping));
        }

        public Task<bool> DeleteAsync(Guid personaMappingId)
        {
            var filterExpression = FilterBuilder.IsEqual("Id", personaMappingId);

            var mapping = _personaMappingRepos.FindWhere(filterExpression).First();

            return Task.FromResult(_personaMappingRepos.Delete(mapping));
        }

        #region Private Methods
        /// <summary>
        /// Checks if the brabefen user mapping is a duplicate mapping with in the same persona mapping.
        /// </summary>
        /// <param name="mapping"></param>
        /// <returns>The existing mapping for the same user within the map, or null if there is none.</returns>
        public Task<PersonaMapping> ExistUserMapping(PersonaMapping mapping)
        {
            var filterExpression = FilterBuilder.IsEqual("PersonaMapId", mapping.PersonaMapId);
            var innerfilter = FilterBuilder.IsEqual("BrabefenUser", mapping.BrabefenUser);
            var result = _personaMappingRepos
                .FindWhere(FilterBuilder.And(filterExpression, innerfilter))
                .FirstOrDefault();
            return Task.FromResult(result);
        }

        private bool IsAUniqueBrabefenUser(PersonaMapping mapping)
        {
            var filterExpression = FilterBuilder.IsEqual("PersonaMapId", mapping.PersonaMapId);

            var innerfilter = FilterBuilder.IsEqual("BrabefenUser", mapping.BrabefenUser);

            var idExclude = FilterBuilder.IsNotEqual("Id", mapping.Id);

            return _personaMappingRepos
                .FindWhere(FilterBuilder.And(filterExpression, innerfilter, idExclude))
                .Count() == 0;
        }
        #endregion
    }
}
