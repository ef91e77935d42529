/*
 * Loads and stores persona maps and their child mapping rows through two entity repositories,
 * linking children to a map by PersonaMapId. Every method works synchronously and wraps its result
 * with Task.FromResult, so the returned task is already complete. Create and update first require
 * the map Name to be unique, then write the map and its mappings inside one TransactionScope.
 * Update reconciles the stored mappings against the incoming list. Delete removes the child
 * mappings before the map, under a lock held by the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using System.Threading.Tasks;
using System.Transactions;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class PersonaMapManager
    {
        private IEntityRepository<PersonaMap> _personaMapRepos;
        private IEntityRepository<PersonaMapping> _personaMappingRepos;

        #region Constructor

        /// <summary>
        /// Gets both repositories from the factory and hands them to the other constructor, so both
        /// paths run the same null checks.
        /// </summary>
        [Obsolete("Please use the constructor that takes repositories directly rather than this one.")]
        public PersonaMapManager(ICoreServiceFactory coreFactory)
            : this(coreFactory.GetRepository<PersonaMap>(), coreFactory.GetRepository<PersonaMapping>())
        {
            
        }

        public PersonaMapManager(IEntityRepository<PersonaMap> personaMapRepos, IEntityRepository<PersonaMapping> personaMappingRepos)
        {
            Guard.ArgumentNotNull(personaMapRepos, "personaMapRepos");
            Guard.ArgumentNotNull(personaMappingRepos, "personaMappingRepos");

            _personaMapRepos = personaMapRepos;
            _personaMappingRepos = personaMappingRepos;
        }

        #endregion


        #region Implementation

        /// <summary>
        /// This lock is per instance and only DeleteAsync takes it, so it serializes deletes made
        /// through this manager and nothing else.
        /// </summary>
        private object _sqlPersonaMapLock = new object();

        public Task<IEnumerable<PersonaMap>> GetAsync()
        {
            var maps = _personaMapRepos.FindWhere(FilterBuilder.FindAll);
            if (maps != null)
            {
                for (int i = 0, l = maps.Count(); i < l; i++)
                {
                    var map = maps.ElementAt(i);
                    var mapFilter = FilterBuilder.IsEqual("PersonaMapId", map.Id);
                    // Each map's mappings are loaded with a separate query by its Id. The cast
                    // requires the repository to return a List.
                    map.PersonaMappings = (List<PersonaMapping>)_personaMappingRepos.FindWhere(mapFilter);
                }
            }
            return Task.FromResult(maps);
        }

        public Task<PersonaMap> GetAsync(Guid key)
        {
            var idFilter = FilterBuilder.IsEqual("Id", key);
            // First throws InvalidOperationException when no map has this key, so a missing id
            // surfaces as an exception rather than null.
            var map = _personaMapRepos.FindWhere(idFilter).First();
            var mapFilter = FilterBuilder.IsEqual("PersonaMapId", map.Id);
            map.PersonaMappings = (List<PersonaMapping>)_personaMappingRepos.FindWhere(mapFilter);

            return Task.FromResult(map);
        }

        public Task<PersonaMap> CreateAsync(PersonaMap personaMap)
        {
            // The name check runs before the transaction starts. A null or empty Name is rejected
            // by Guard inside IsUniqueMapName.
            if (!IsUniqueMapName(personaMap.Name))
            {
                throw new ApplicationException("A User map with this name already exists.");
            }

            PersonaMap updatedMap = null;

            using (TransactionScope scope = new TransactionScope())
            {
                updatedMap = _personaMapRepos.Add(personaMap);

                // Mappings are added exactly as supplied. GetAsync finds them only by
                // PersonaMapId, so they must already carry the new map's Id.
                foreach (var mapping in personaMap.PersonaMappings)
                {
                    _personaMappingRepos.Add(mapping);
                }

                // Complete is reached only after every add succeeds. An exception skips it, and
                // the scope then ends without committing.
                scope.Complete();
            }

            return Task.FromResult(updatedMap);
        }

        public Task<PersonaMap> UpdateAsync(PersonaMap personaMap)
        {
            // Passing the map's own Id excludes it from the check, so saving a map with its
            // unchanged name passes.
            if (!IsUniqueMapName(personaMap.Name, personaMap.Id))
            {
                throw new ApplicationException("A User map with this name already exists.");
            }

            PersonaMap updatedMap = null;

            using (TransactionScope scope = new TransactionScope())
            {
                updatedMap = _personaMapRepos.Update(personaMap);

                UpdateMappings(personaMap);

                scope.Complete();
            }

            return Task.FromResult(updatedMap);
        }

        public Task<bool> DeleteAsync(PersonaMap personaMap)
        {
            lock (_sqlPersonaMapLock)
            {
                // Children are deleted before the parent, so no mapping is left pointing at a
                // deleted map.
                DeleteMappings(personaMap);
                var deleted = _personaMapRepos.Delete(personaMap);
                return Task.FromResult(deleted);
            }
        }

        #region Helper methods

        private void UpdateMappings(PersonaMap personaMap)
        {
            var mapFilter = FilterBuilder.IsEqual("PersonaMapId", personaMap.Id);
            var mappings = _personaMappingRepos.FindWhere(mapFilter);
            // Intersect yields elements from the incoming list, so matched rows are updated with
            // the caller's values. What counts as a match depends on PersonaMapping's equality.
            var matchedRecords = personaMap.PersonaMappings.Intersect(mappings);
            var recordsToRemove = mappings.Except(matchedRecords);
            var recordsToAdd = personaMap.PersonaMappings.Except(matchedRecords);
            
            // Example: stored {A, B} and incoming {B, C} give matched {B} (updated), remove {A}
            // and add {C}.
            foreach (var mapping in matchedRecords)
            {
                _personaMappingRepos.Update(mapping);
            }

            foreach (var mapping in recordsToRemove)
            {
                _personaMappingRepos.Delete(mapping);
            }

            foreach (var mapping in recordsToAdd)
            {
                _personaMappingRepos.Add(mapping);
            }
        }

        private void DeleteMappings(PersonaMap personaMap)
        {
            var mapFilter = FilterBuilder.IsEqual("PersonaMapId", personaMap.Id);
            var mappings = _personaMappingRepos.FindWhere(mapFilter);

            foreach (var mapping in mappings)
            {
                _personaMappingRepos.Delete(mapping);
            }
        }

        private bool IsUniqueMapName(string name, Guid? idToExclude = null)
        {
            Guard.ArgumentNotNullOrEmptyString(name, "name");

            IFilterExpression nameFilter = FilterBuilder.IsEqual("Name", name);
            if (idToExclude.HasValue)
            {
                nameFilter = FilterBuilder.And(
                    nameFilter,
                    FilterBuilder.IsNotEqual("Id", idToExclude.Value)
                    );
            }

            // Any match means the name is taken; with no rows, the name counts as unique.
            return !_personaMapRepos.FindWhere(nameFilter).Any();
        }

        #endregion

        #endregion
    }
}
