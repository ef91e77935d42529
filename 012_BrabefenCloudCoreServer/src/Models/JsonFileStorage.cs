/*
 * Stores each entity of type T as one JSON text file in a folder named after the type, under the
 * path given by the JsonFileStorage setting. Create, Fetch, Update and Delete all rely on the same
 * two reflection helpers. HasRequiredKeyData checks that every property marked with
 * JsonKeyAttribute has a value, and GetCannonicalKeyValue joins those values into the file name.
 * Entities become text through the injected IToJson mapper and are read back by a FromJson mapper
 * that the constructor builds itself. What Create and Update return is built from the JSON text
 * just written, not the instance passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Practices.Unity;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Models.Mappers;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class JsonFileStorage<T>
        : Brabefen.Cloud.Core.Server.Interfaces.IEntityStorageProvider<T>
        where T : Brabefen.Cloud.Core.Server.Interfaces.ITenantDataEntity, new()
    {
        /// <summary>
        /// Turns entities into JSON text for writing; it is supplied by whoever constructs the
        /// storage.
        /// </summary>
        protected IToJson<T> _inputMapper;
        /// <summary>
        /// Rebuilds entities from JSON text, both from files read by Fetch and from the text just
        /// written by Create and Update.
        /// </summary>
        protected IFromJson<T> _outputMapper;

        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Folder for this entity type: the configured root joined with the type's short name, so a
        /// root of Data and a type named Document give Data\Document.
        /// </summary>
        private readonly string _filePath;
        private IConfigurationManager _config;
        private ITraceEventProvider _logger;
        /// <summary>
        /// Starts as None and is filled on the first HasCapability call.
        /// </summary>
        private StorageCapabilities _capabilities;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonFileStorage{T}" /> class.
        /// </summary>
        public JsonFileStorage(IToJson<T> mapper, ICoreServiceFactory factory)
        {
            _inputMapper = mapper;
            _outputMapper = new FromJson<T>(factory);
            _factory = factory;
            _config = factory.GetConfigurationManager();
            _logger = factory.GetTraceManager()["EntityStorageComponent"];
            // The folder path is only computed here. Create and Update create the folder on
            // demand, while Fetch and Delete simply find no file if it does not exist yet.
            _filePath = System.IO.Path.Combine(_config.GetSetting("JsonFileStorage"), typeof(T).Name);
        }

        public T Create(T entity)
        {
            _logger.TraceInfo("JsonFileStorage.DefaultCreateImpl: Mapping Entity");
            // The entity is serialized before any check, so a mapping error surfaces ahead of the
            // key validation below.
            JsonString mapped = _inputMapper.MapFrom(entity);

            if (!Directory.Exists(_filePath))
            {
                Directory.CreateDirectory(_filePath);
            }

            if (!HasRequiredKeyData(entity))
            {
                throw new InvalidOperationException(
                    @"JsonFileStorage.DefaultCreateImpl Creation Failed: Entity to create must contain at least one property marked with the 'JsonKeyAttribute' and that property must contain a value.");
            }

            // Example: key properties holding Acme and Doc1 give the file name acmedoc1.json.
            string fileName = GetCannonicalKeyValue(entity) + ".json";

            // Create never overwrites: an existing file for the same key is an error, whereas
            // Update replaces it.
            if (File.Exists(Path.Combine(_filePath, fileName)))
            {
                throw new InvalidOperationException(
                    @"JsonFileStorage.DefaultCreateImpl Creation Failed: Record already exists.");
            }

            using (TextWriter tw = new StreamWriter(System.IO.Path.Combine(_filePath, fileName)))
            {
                tw.Write(mapped.Value);
            }

            _logger.TraceInfo(String.Format(@"JsonFileStorage.DefaultCreateImpl: Creating Entity"));

            // Returns the entity rebuilt from the JSON just written, so the result holds only what
            // survives the round trip through both mappers.
            return _outputMapper.MapFrom(mapped);
        }

        public T Fetch(T entityWithCriteria)
        {
            T returnEntity = default(T);

            _logger.TraceInfo(@"JsonFileStorage.DefaultFetchImpl: Mapping Entity");

            if (!HasRequiredKeyData(entityWithCriteria))
            {
                throw new InvalidOperationException(
                    @"JsonFileStorage.DefaultFetchImpl you must supply an entityWithCriteria argument with enough detail to uniquely identify a record.");
            }

            string fileName = GetCannonicalKeyValue(entityWithCriteria) + ".json";

            // A missing file, including a missing type folder, is not an error: the caller gets
            // default(T), which is null when T is a class.
            if (!File.Exists(Path.Combine(_filePath, fileName)))
            {
                return returnEntity;
            }

            using (TextReader tr = new StreamReader(Path.Combine(_filePath, fileName)))
            {
                // The whole file is read into memory and handed to FromJson as one string.
                returnEntity = _outputMapper.MapFrom(new JsonString(tr.ReadToEnd()));
            }

            return returnEntity;
        }

        public IEnumerable<T> ExecuteQuery(Server.Interfaces.IFilterExpression query)
        {
            return new List<T>();
        }

        public IEnumerable<T> ExecuteQuery(IQueryOptions queryOptions)
        {
            return new List<T>();
        }

        public T UpdateProperties(T entity, IEnumerable<string> properties)
        {
            throw new NotImplementedException();
        }

        public T Update(T entity)
        {
            _logger.TraceInfo(@"JsonFileStorage.DefaultUpdateImpl");

            if (!HasRequiredKeyData(entity))
            {
                throw new InvalidOperationException(
                    @"JsonFileStorage.DefaultUpdateImpl you must supply an entityWithCriteria argument with enough detail to uniquely identify a record.");
            }

            _logger.TraceInfo(@"JsonFileStorage.DefaultUpdateImpl Mapping Entity");
            JsonString mapped = _inputMapper.MapFrom(entity);

            string fileName = GetCannonicalKeyValue(entity) + ".json";
            string filePath = Path.Combine(_filePath, fileName);

            if (!Directory.Exists(_filePath))
            {
                Directory.CreateDirectory(_filePath);
            }

            // Together with the StreamWriter below, this acts as an upsert: an existing record is
            // replaced and a missing one is created, unlike Create, which refuses duplicates.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (TextWriter tw = new StreamWriter(filePath))
            {
                tw.Write(mapped.Value);
            }

            _logger.TraceInfo(String.Format(@"JsonFileStorage.DefaultUpdateImpl: Creating Entity"));

            return _outputMapper.MapFrom(mapped);
        }

        public bool Delete(T entity)
        {
            _logger.TraceInfo(@"JsonFileStorage Deleting Entity");

            if (!HasRequiredKeyData(entity))
            {
                throw new InvalidOperationException(
                    @"JsonFileStorage.DefaultDeleteImpl you must supply an entityWithCriteria argument with enough detail to uniquely identify a record.");
            }

            string fileName = GetCannonicalKeyValue(entity) + ".json";

            // Deleting a record that does not exist reports false rather than throwing; true means
            // a file was removed.
            if (!File.Exists(Path.Combine(_filePath, fileName)))
            {
                return false;
            }

            File.Delete(Path.Combine(_filePath, fileName));

            return true;
        }

        public int Count(T entityWithCriteria)
        {
            throw new NotImplementedException();
        }

        public int Count(IQueryOptions queryOptions)
        {
            throw new NotImplementedException();
        }

        #region additional helpers

        /// <summary>
        /// True only when the runtime type has at least one public property marked with
        /// JsonKeyAttribute (inherited attributes count) and every such property converts to a
        /// non-blank string. Example: keys Tenant = "a" and Name = " " fail because Name is
        /// whitespace, and a type with no key property fails because foundKey stays false.
        /// </summary>
        private bool HasRequiredKeyData(T input)
        {
            Type type = input.GetType();

            bool foundKey = false;
            bool hasKeyData = true;

            foreach (PropertyInfo property in type.GetProperties())
            {
                var attributes = property.GetCustomAttributes(typeof(JsonKeyAttribute), true);

                if (attributes.Length != 0)
                {
                    foundKey = true;
                    // Convert.ToString turns null into an empty string, so a null, empty or
                    // whitespace key value all count as missing.
                    if (String.IsNullOrWhiteSpace(Convert.ToString(property.GetValue(input))))
                    {
                        hasKeyData = false;
                    }
                }
            }

            return foundKey && hasKeyData;
        }

        /// <summary>
        /// Builds the file-name stem from the key properties in the order GetProperties yields
        /// them, lowercasing each value and joining them with no separator. It repeats the
        /// HasRequiredKeyData checks so it can report which one failed, then refuses anything that
        /// cannot be a file name.
        /// </summary>
        private string GetCannonicalKeyValue(T input)
        {
            Type type = input.GetType();

            bool foundKey = false;
            bool hasKeyData = true;

            StringBuilder sb = new StringBuilder();

            foreach (PropertyInfo property in type.GetProperties())
            {
                var attributes = property.GetCustomAttributes(typeof(JsonKeyAttribute), true);

                if (attributes.Length != 0)
                {
                    foundKey = true;
                    var data = Convert.ToString(property.GetValue(input));
                    if (String.IsNullOrWhiteSpace(data))
                    {
                        hasKeyData = false;
                    }
                    else
                    {
                        // Lowercasing makes keys case-insensitive on disk: Acme and ACME map to
                        // the same file.
                        sb.Append(data.ToLowerInvariant());
                    }
                }
            }

            if (foundKey && hasKeyData)
            {
                string key = sb.ToString();
                // Rejects characters that Path.GetInvalidFileNameChars lists, plus backslash, so a
                // key value cannot add directory separators to the file path.
                if (key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || key.IndexOf('\\') >= 0)
                {
                    throw new InvalidOperationException(
                        @"JsonFileStorage.GetCannonicalKeyValue Failed: JsonKey values contain characters not allowed in a file name.");
                }

                return key;
            }

            // The message distinguishes a type with no key properties from one whose key
            // properties are not all filled.
            throw new InvalidOperationException(
                string.Format(@"JsonFileStorage.GetCannonicalKeyValue Failed: {0}",
                foundKey ? "Not all JsonKey sqlParams are populated." : @"No JsonKey attributed sqlParams could be found."));
        }

        #endregion

        /// <summary>
        /// The flag set is built on the first call and then reused. Checking a combination such as
        /// Read | Write returns true only when all of its bits are present.
        /// </summary>
        public bool HasCapability(StorageCapabilities toCheck)
        {
            if (this._capabilities == StorageCapabilities.None)
            {
                this._capabilities |= StorageCapabilities.Addition;
                this._capabilities |= StorageCapabilities.Deletion;
                this._capabilities |= StorageCapabilities.Read;
                this._capabilities |= StorageCapabilities.Write;

                this._capabilities &= (StorageCapabilities)(-1);
            }

            // HasFlag is a bitwise test, so a check for None always returns true.
            return this._capabilities.HasFlag(toCheck);
        }

        public int Delete(IQueryOptions queryOptions)
        {
            throw new NotImplementedException();
        }
    }
}
