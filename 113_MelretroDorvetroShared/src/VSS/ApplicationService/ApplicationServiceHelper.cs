/*
 * Walks the configuration database once per known service-application type. For each type, one
 * query lists the instances with their parent's properties, and a second query reads the class
 * name of an instance's parent. AddInstanceDependencies then fills each instance's child objects,
 * databases and application pool, with extra name-based lookups for the search service. Every
 * lookup shares the caller's open SqlConnection and runs one after another, and each reader is
 * disposed before the next command starts, so no two readers are open at once. GetValue turns
 * database nulls and cast failures into default values, so missing data shows up as null,
 * Guid.Empty or zero rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    /// <summary>
    /// Helper class for managing sharepiont application services
    /// </summary>
    public static class ApplicationServiceHelper
    {



        /// <summary>
        /// Method used to add service application components
        /// </summary>
        /// <param name="connection">sql connection to config database</param>
        /// <param name="farmId">if of the sharepoint farm</param>
        /// <returns>list of service application</returns>
        public static List<ApplicationServiceComponent> RecoverServiceApplicationsBck(SqlConnection connection, Guid  farmId , string buildStr)
        {
         string  className = string.Empty;
         string  name = string.Empty;
            Guid  id;
         string  instanceXml = string.Empty;
         string parentXml = string.Empty;
            List<ApplicationServiceComponent> result = new List<ApplicationServiceComponent>();
            // Each entry in the shared type map (type GUID to display name) yields one
            // ApplicationServiceComponent in the result, even when that type has no instances.
            foreach (KeyValuePair<Guid, string> service in ApplicationServicesConstants.GetApplicationServices())
            {
                ApplicationServiceComponent item = new ApplicationServiceComponent(service.Key, service.Value);
                Guid parentId = Guid.Empty;
                // The type GUID is formatted into the ClassId filter, and each returned row is one
                // instance joined to its parent object and its class.
                string sql = string.Format(ApplicationServicesConstants.SelectApplicationInstances, service.Key);
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            className = GetValue<string>(reader, "FullName");
                            id = GetValue<Guid>(reader, "Id");
                            name = GetValue<string>(reader, "Name");
                            GetValue<int>(reader, "Status");
                            instanceXml = GetValue<string>(reader, "InstanceProperties");
                            parentId = GetValue<Guid>(reader, "ParentId");
                            parentXml = GetValue<string>(reader, "ParentProperties");
                            // The parent object's properties XML fills the constructor's
                            // parentClassName slot, and the instance's own properties fill xml.
                            ApplicationServiceInstanceComponent instance = new ApplicationServiceInstanceComponent(id, name, className, parentXml, instanceXml);
                            // AdditionalInformation is a plain Dictionary and Add throws on a
                            // repeated key, so FarmId and BuildVersion are added exactly once per
                            // object here.
                            instance.AdditionalInformation.Add(ApplicationServicesConstants.FarmIdStr, farmId);
                            instance.AdditionalInformation.Add(ApplicationServicesConstants.BuildVersionStr, buildStr);
                            item.Instances.Add(instance);
                        }
                    }
                }
                // Uses the ParentId of the last instance row read; when the query returns no row,
                // item.ClassName keeps whatever the component's constructor gave it.
                using (SqlCommand cmd = new SqlCommand(string.Format((ApplicationServicesConstants.SelectParentFullName), parentId.ToString()), connection))
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            item.ClassName = GetValue<string>(reader, "FullName");
                        }
                    }
                }
                // Guid.ToString() gives lowercase hex while SearchServiceId is written in
                // uppercase, so the comparison has to ignore case to detect the search type.
                AddInstanceDependencies(connection, item.Instances, service.Key.ToString().Equals(ApplicationServicesConstants.SearchServiceId, StringComparison.CurrentCultureIgnoreCase));
                item.AdditionalInformation.Add(ApplicationServicesConstants.FarmIdStr, farmId);
                item.AdditionalInformation.Add(ApplicationServicesConstants.BuildVersionStr, buildStr);
                result.Add(item);
            }
            return result;
        }


        /// <summary>
        /// Runs three steps per instance in a fixed order: direct children, then databases and
        /// application pool, then the search lookups. GetAdditionalInformation decides on its
        /// fallback query from Databases.Count before the search databases are added, so those
        /// search databases never suppress the fallback. The search children are appended to
        /// Dependencies after the direct children.
        /// </summary>
        public static void AddInstanceDependencies(SqlConnection connection, List<ApplicationServiceInstanceComponent> instanceComponents, bool isSearchServiceApplication)
        {
            foreach (var item in instanceComponents)
            {
                GetInstanceDependencies(connection, item);
                GetAdditionalInformation(connection, item);
                if (isSearchServiceApplication)
                {
                    GetSearchDependencies(connection, item);
                }
            }
        }

        /// <summary>
        /// Method used to retrive dependcy objects for a search service application 
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="item"></param>
        private static void GetSearchDependencies(SqlConnection connection, ApplicationServiceInstanceComponent item)
        {
            Guid id;

            string  databaseName  = string.Empty;
           string databaseXml = string.Empty;
            string childName = string.Empty;
            string xml = string.Empty;
            string sql =string.Empty ;
            Guid parentId;


            Guid instanceId = item.Id;
            // Matches every object whose name contains the instance id in Guid.ToString() form
            // (lowercase, hyphenated), whatever its class.
            sql =  "SELECT [Id] ,[ClassId], [ParentId], [Name] , [Properties]  FROM  [dbo].[Objects]  where  [dbo].[Objects].Name like '%{0}%'";
            sql = string.Format(sql, instanceId.ToString());
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid compId = GetValue<Guid>(reader, "Id");
                        parentId = GetValue<Guid>(reader, "ClassId");
                        childName = GetValue<string>(reader, "Name");
                        xml = GetValue<string>(reader, "Properties");
                        ApplicationServiceComponent cItem = new ApplicationServiceComponent(compId, childName, parentId.ToString(), xml);
                        item.Dependencies.Add(cItem);
                    }

                }
            }
            // Only objects whose name contains the instance name and whose ClassId is one of three
            // fixed class ids are recorded as databases of this instance.
            sql = "SELECT [Id], [ClassId], [Name], [Properties]   FROM [dbo].[Objects]  where  [dbo].[Objects].Name like '%' + @name + '%'  and ( [dbo].[Objects].ClassId = '1903996E-5F34-4B4E-8EC1-5002D7CC63A7' or [dbo].[Objects].ClassId = '1AAB936C-E65C-4829-9683-5CCF5BAB90B0'  or  [dbo].[Objects].ClassId ='05F62BE6-0050-4C9D-89A7-AE1A25AFA175') ";
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                // Spaces become underscores, and in SQL LIKE an underscore matches any single
                // character. So "Search Service Application" matches
                // "Search_Service_Application_DB" and also a name with spaces in those positions.
                command.Parameters.AddWithValue("@name", item.Name.Replace(" ", "_"));
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        id = GetValue<Guid>(reader, "Id");
                        databaseName = GetValue<string>(reader, "Name");
                        databaseXml = GetValue<string>(reader, "Properties");
                        parentId = GetValue<Guid>(reader, "ClassId");
                        ApplicationDatabase database = new ApplicationDatabase(id, databaseName, databaseXml);
                        item.Databases.Add(database);
                        // A matching row's Id is stored under the SearchAdminId key; a second
                        // matching row for the same instance would make Dictionary.Add throw
                        // ArgumentException.
                        if (parentId.ToString().Equals(ApplicationServicesConstants.SearchAdminId,StringComparison.InvariantCultureIgnoreCase))
                        {
                            item.AdditionalInformation.Add(ApplicationServicesConstants.SearchAdminIdStr, id);
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Method used for loading service application database dependencies
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="item"></param>
        private static void GetInstanceDependencies(SqlConnection connection, ApplicationServiceInstanceComponent item)
        {
            string xml;
         string  name;
         string  parentClassName;
            // The instance id fills the ParentId filter, so each row is a direct child object of
            // the instance, together with the full name of its class.
            string sql = string.Format(ApplicationServicesConstants.SelectApplicationDependencies, item.Id);
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        parentClassName = GetValue<string>(reader, "FullName");
                        Guid compId = GetValue<Guid>(reader, "Id");
                        name = GetValue<string>(reader, "Name");
                        xml = GetValue<string>(reader, "Properties");
                        ApplicationServiceComponent cItem = new ApplicationServiceComponent(compId, name, parentClassName, xml);
                        item.Dependencies.Add(cItem);
                    }
                }
            }
        }

        /// <summary>
        /// Method used to load additional information for an instance service
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="item"></param>
        private static void GetAdditionalInformation(SqlConnection connection, ApplicationServiceInstanceComponent item)
        {
            // First reads the objects the instance depends on (databases and application pool).
            // The reverse-direction query runs only when that first query produced no database; a
            // pool found by it does not prevent the fallback.
            GetDatabases(connection, item, ApplicationServicesConstants.SelectAdditionalInfoData);
            if (item.Databases.Count == 0)
            {
                GetDatabases(connection, item, ApplicationServicesConstants.SQLDatabaseDependency);
            }
        }

        /// <summary>
        /// Formats the query with the instance id and sorts each row. A row whose base class is one
        /// of the two database base classes becomes an ApplicationDatabase. Otherwise, a row whose
        /// class is the application-pool class stores the pool name and id in
        /// AdditionalInformation. Any other row is dropped. Returns the formatted SQL text.
        /// </summary>
        private static string GetDatabases(SqlConnection connection, ApplicationServiceInstanceComponent item, string sql)
        {
         string  name;
         string  xml;
            string formattedSql = string.Format(sql, item.Id);
            using (SqlCommand databaseCommand = new SqlCommand(formattedSql, connection))
            {
                using (SqlDataReader dbReader = databaseCommand.ExecuteReader())
                {
                    while (dbReader.Read())
                    {
                        Guid id = GetValue<Guid>(dbReader, "ObjectId");
                        Guid parentId = GetValue<Guid>(dbReader, "DependantId");
                        name = GetValue<string>(dbReader, "Name");
                        xml = GetValue<string>(dbReader, "Properties");
                        Guid baseClassId = GetValue<Guid>(dbReader, "BaseClassId");
                        Guid classId = GetValue<Guid>(dbReader, "ClassId");
                        // The base-class test comes first, so a row that matches both tests lands
                        // only in Databases.
                        if (baseClassId.ToString().Equals(ApplicationServicesConstants.dataBaseClassId, StringComparison.InvariantCultureIgnoreCase) || baseClassId.ToString().Equals(ApplicationServicesConstants.dataParentBaseClassId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ApplicationDatabase database = new ApplicationDatabase(id, name, xml);
                            item.Databases.Add(database);
                        }
                        else if (classId.ToString().Equals(ApplicationServicesConstants.applicationPoolClassId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Two pool rows for one instance would make the second Add throw,
                            // because the keys are already present.
                            item.AdditionalInformation.Add(ApplicationServicesConstants.ApplicationPoolStr, name);
                            item.AdditionalInformation.Add(ApplicationServicesConstants.ApplicationPoolIdStr, id.ToString());
                        }
                    }
                }
            }

            return formattedSql;
        }

        /// <summary>
        /// Returns default(T) when the column holds DBNull. An unknown column name makes GetOrdinal
        /// throw IndexOutOfRangeException, which is not caught. The cast is an unboxing, so T must
        /// match the column's CLR type exactly: reading an int column as long raises
        /// InvalidCastException, which is written to the console and yields default(T).
        /// </summary>
        public static T GetValue<T>(SqlDataReader reader, string column)
        {
            T value = default(T);
            try
            {
                if (!reader.IsDBNull(reader.GetOrdinal(column)))
                {

                    value = (T)reader.GetValue(reader.GetOrdinal(column));
                }


            }
            catch (InvalidCastException ex)
            {
                Console.WriteLine(ex);

            }
            return value;
        }
    }
}
