/*
 * Holds the fixed class and object GUIDs, dictionary key names and SQL text that the helper uses
 * to read the configuration database. It also builds, on first use, the map from
 * service-application type GUID to display name that decides which types are scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    /// <summary>
    /// Exposed sql constans
    /// </summary>
    public static class ApplicationServicesConstants
    {
        #region constants

        /// <summary>
        /// Filled on the first GetApplicationServices call and then shared by every caller. As a
        /// public mutable field, any entries added or removed elsewhere change which types the
        /// helper scans.
        /// </summary>
        public static readonly Dictionary<Guid, string> ApplicationServices = new Dictionary<Guid, string>();



        private const string ServicesBaseClassId = "F36F7F8B-5E93-4F79-8E08-29FDEC543E3A";

        /// <summary>
        /// Compared case-insensitively with Guid.ToString() output in GetDatabases. The same GUIDs
        /// are also written literally into SelectAdditionalInfoData and SQLDatabaseDependency, so
        /// changing a value here does not change those queries.
        /// </summary>
        public const string dataBaseClassId = "8C050C3F-7880-3ECA-9214-B1BBFF7F24D1";
        public const string dataParentBaseClassId = "C1C16DA1-E487-439B-AE76-A38F61B66793";
        public const string applicationPoolClassId = "F9338406-BA5D-456B-8502-E9E195DDC328";
        /// <summary>
        /// Key names for AdditionalInformation dictionaries; each is added with Dictionary.Add, so
        /// one object can hold each key only once.
        /// </summary>
        public const string ApplicationPoolStr = "ApplicationPoolName";
        public const string ApplicationPoolIdStr = "ApplicationPoolID";
        public const string FarmIdStr = "FarmId";
        public const string BuildVersionStr = "BuildVersion";

        public const string BusinessConnectivityServiceStr = "Business Data Connectivity Service";
        public const string BusinessDataConnectivityServiceId = "BD3EE366-F3FD-4EB0-AD9A-6F7261740869";

        public const string SearchServiceStr = "Search Service";
        /// <summary>
        /// Compared with service.Key.ToString() ignoring case to decide whether
        /// GetSearchDependencies runs for a type.
        /// </summary>
        public const string SearchServiceId = "1DD1DB1D-8A07-4E27-9249-B7D328818FA2";

        
        public const string SecureStoreServiceStr = "Secure Store Service";
        public const string SecureStoreServiceAppId = "B85F20D0-BDED-4AA9-9449-F0005B4A0482";

        public const string ExcelServiceStr = "Excel Services Application";
        public const string ExcelServerWebServiceAppId = "217D2A17-D6FB-401F-B138-2ED2BD438942";

        public const string PerformancePointServiceStr = "Performance Point Service";
        public const string BIMonitoringServiceAppId = "853608B6-4A6D-4E25-BB19-97A874EA0FC8";

        public const string PowerPointServiceStr = "PowerPoint Automation Service";
        public const string PowerPointConversionServiceAppId = "2C8E2339-3BB4-4C19-8021-16B4FDD34849";

        public const string WordAutomationServiceStr = "Word Automation Service";
        public const string WordAutomationServiceId = "45D32CBC-1B8E-41B1-9A3B-FD709324A615";
        public const string WorkManagmentServiceStr = "Work Management Service";
        public const string WorkManagementServiceAppId = "A37006A5-74C4-4868-9AFE-3613F7455213";

        public const string Access2010Service = "Access Service 2010";
        public const string AccessServerWebServiceAppId = "2350B4D3-B851-4E10-855F-38B4D70B0B2B";

        public const string VisioGraphicsServiceStr = "Visio Graphics Service";
        public const string VisioGraphicsServiceAppId = "F200D937-B79F-4EFE-ADE0-671CCEEA1C0B";
        
        public const string ManagedMetadataServiceStr = "Managed Metadata Service";
        public const string MetadataWebServiceAppId01 = "E9E9EF85-DFD9-4A5B-8206-48B2352CED9D";

        
        public const string UserProfileServiceStr = "User Profile Service";
        public const string UserProfileApplicationId = "E8D3228E-3EED-4466-925B-C10D2EC25613";

        public const string WebAnalyticsStr = "Web Analytics Service";
        public const string WebAnalyticsId = "5707F45B-E4EB-4E70-97EA-9AAC9793B6B3";

        public const string TopologyStr = "Topology";
        public const string SPTopologyWebServiceAppId = "2BE74868-FC36-4F20-9E03-D886DEDC8574";

        //object type
        public const string AccessServiceStr = "Access Service";
        //object id
        public const string AccessServicesWebServiceApplicationId = "D4148EC9-6EF8-402A-886B-411B87DCB425";


        public const string StateServiceStr = "State Service";
        public const string StateServiceId = "58809B69-F856-44A7-88FB-780D53C07A77";

        public const string UserHealthServiceStr = "User and Health Data Collection Service";
        public const string UserHealthServiceId = "9E0F6AA2-2D6F-4AE4-A691-4E42B1085EEA";


        public const string ApplicationManagmentService = "Application Management Service";
        public const string MachineTranslationService = "Machine Translation Service";
        public const string SharePointFoundationService
            = "Microsoft SharePoint Foundation Subscription Settings Service";

        //first sql
         public const string SelectApplicationInstances = "SELECT instance.[Id], instance.[ParentId], instance.[Name], instance.[Status], instance.[Properties] as InstanceProperties, parent.Properties as ParentProperties , class.FullName FROM [dbo].[Objects] instance,  [dbo].[Classes] class, [dbo].[Objects] parent   where parent.Id = instance.ParentId  and instance.ClassId = class.Id   and instance.ClassId= '{0}'";

         //child sql
        public const string SelectParentFullName = "SELECT FullName FROM [dbo].[Classes] class, [dbo].[Objects] obj where obj.Id = '{0}' and obj.ClassId = class.Id";


        /// <summary>
        /// {0} takes the instance id; returns the objects whose ParentId is that instance, joined
        /// to their class for FullName.
        /// </summary>
        public const string SelectApplicationDependencies = "select obj.Id, obj.Name, obj.Properties, class.FullName, obj.ClassId from [dbo].[Objects] obj, [dbo].[Classes] class  where class.Id = obj.ClassId and obj.ParentId = '{0}' ";

        /// <summary>
        /// {0} takes the instance id; returns the objects the instance depends on whose class is
        /// the application-pool class or has one of the two database base classes. Each OR branch
        /// repeats the join conditions because AND binds tighter than OR.
        /// </summary>
        public const string SelectAdditionalInfoData = "SELECT [ObjectId] , [DependantId] , obj.Name, obj.Properties , classes.BaseClassId, classes.Id as ClassId FROM [dbo].[Dependencies],[dbo].[Objects] obj, [dbo].[Classes] classes  where[dbo].[Dependencies].DependantId = '{0}' and ([ObjectId] = obj.Id and classes.BaseClassId = '8C050C3F-7880-3ECA-9214-B1BBFF7F24D1' and obj.ClassId = classes.Id or   [ObjectId] = obj.Id and classes.Id = 'F9338406-BA5D-456B-8502-E9E195DDC328' and obj.ClassId = classes.Id  or   [ObjectId] = obj.Id and classes.BaseClassId = 'C1C16DA1-E487-439B-AE76-A38F61B66793' and obj.ClassId = classes.Id )";

        /// <summary>
        /// Fallback with the direction reversed: the instance is the ObjectId and the dependant
        /// object must have the dataParentBaseClassId base. In GetDatabases the id read from
        /// ObjectId is then the instance's own id, while Name and Properties come from the
        /// dependant object.
        /// </summary>
        public const string SQLDatabaseDependency = "SELECT [ObjectId] , [DependantId] , obj.Name, obj.Properties , classes.BaseClassId, classes.Id as ClassId  FROM [dbo].[Dependencies],[dbo].[Objects] obj, [dbo].[Classes] classes   where[dbo].[Dependencies].ObjectId = '{0}' and  ([DependantId] = obj.Id and classes.BaseClassId = 'C1C16DA1-E487-439B-AE76-A38F61B66793' and obj.ClassId = classes.Id )";


        public const string SearchAdminIdStr = "SearchAdminId";
        /// <summary>
        /// Equal to one of the three class ids in the search database query, so the row with this
        /// class is also recorded under SearchAdminIdStr.
        /// </summary>
        public const string SearchAdminId = "05F62BE6-0050-4C9D-89A7-AE1A25AFA175";
        
        /// <summary>
        /// Same text as the first query built inline in GetSearchDependencies, where the instance
        /// id is formatted into {0}.
        /// </summary>
        public const string SelectSearchServiceDependencies = "SELECT [Id] ,[ClassId], [ParentId], [Name] , [Properties]  FROM  [dbo].[Objects]  where  [dbo].[Objects].Name like '%{0}%'";

        public const string SelectSearchInstanceDatabases = "SELECT [Id], [ClassId], [Name], [Properties]   FROM [dbo].[Objects]  where  [dbo].[Objects].Name like '%{0}%'  and ( [dbo].[Objects].ClassId = '1903996E-5F34-4B4E-8EC1-5002D7CC63A7' or [dbo].[Objects].ClassId = '1AAB936C-E65C-4829-9683-5CCF5BAB90B0'  or  [dbo].[Objects].ClassId ='05F62BE6-0050-4C9D-89A7-AE1A25AFA175') ";

        /// <summary>
        /// Returns the cached map as soon as it has any entry; otherwise adds the seventeen types
        /// below and returns it. Dictionary.Add throws on a repeated GUID, so every id here must be
        /// distinct.
        /// </summary>
        public static Dictionary<Guid, string> GetApplicationServices()
        {
            if (ApplicationServices.Count > 0)
            {
                return ApplicationServices;
            }
            ApplicationServices.Add(new Guid(BusinessDataConnectivityServiceId), BusinessConnectivityServiceStr);
            ApplicationServices.Add(new Guid(SearchServiceId), SearchServiceStr);
            ApplicationServices.Add(new Guid(SecureStoreServiceAppId), SecureStoreServiceStr);
            ApplicationServices.Add(new Guid(ExcelServerWebServiceAppId), ExcelServiceStr);
            ApplicationServices.Add(new Guid(BIMonitoringServiceAppId), PerformancePointServiceStr);
            ApplicationServices.Add(new Guid(PowerPointConversionServiceAppId), PowerPointServiceStr);
            ApplicationServices.Add(new Guid(WordAutomationServiceId), WordAutomationServiceStr);
            ApplicationServices.Add(new Guid(AccessServerWebServiceAppId), Access2010Service);
            ApplicationServices.Add(new Guid(AccessServicesWebServiceApplicationId), AccessServiceStr);
            ApplicationServices.Add(new Guid(VisioGraphicsServiceAppId), VisioGraphicsServiceStr);
            ApplicationServices.Add(new Guid(MetadataWebServiceAppId01), ManagedMetadataServiceStr);
            ApplicationServices.Add(new Guid(WorkManagementServiceAppId), WorkManagmentServiceStr);
            ApplicationServices.Add(new Guid(UserProfileApplicationId), UserProfileServiceStr);
            ApplicationServices.Add(new Guid(WebAnalyticsId), WebAnalyticsStr);
            ApplicationServices.Add(new Guid(SPTopologyWebServiceAppId), TopologyStr);
    
            ApplicationServices.Add(new Guid(StateServiceId), StateServiceStr);
            ApplicationServices.Add(new Guid(UserHealthServiceId), UserHealthServiceStr);
            return ApplicationServices;

         }

        #endregion
    }
}
