/*
 * Loads and stores the web service list and checks whether a tenant file id is known, with each
 * call going through its own DBConnection and stored procedure. GetWebServiceList maps each row
 * into a ServiceInfo, UpdateServiceList passes a caller-built DataTable for an upsert, and
 * CheckFile reads a single scalar as a boolean.
 */
namespace Brabefen.ContentAnalysis.Data.SupportService
{
    using System.Collections.Generic;
    using System.Data;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To carry out service operations.
    /// </summary>
    public class ServiceData
    {
        /// <summary>
        /// Gets the web service list.
        /// </summary>
        /// <returns></returns>
        public List<ServiceInfo> GetWebServiceList()
        {
            DBConnection conn = new DBConnection();

            using (IDataReader dataReader = conn.GetDataReader("proc_SS_GetWebServices"))
            {
                // Created inside the using block, so a null reader still returns an empty list,
                // never null.
                List<ServiceInfo> webServiceInfo = new List<ServiceInfo>();
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        // ServiceHealthDate uses a nullable conversion, so a missing health date
                        // stays null, while the numeric fields are converted straight to Int16 or
                        // Int32.
                        ServiceInfo serviceInfo = new ServiceInfo
                        {
                            ServiceID = dataReader["ServiceID"].ConvertToInt32(),
                            ServiceEndPoint = dataReader["ServiceEndpoint"].ConvertToString(),
                            ServiceName = dataReader["ServiceName"].ConvertToString(),
                            ServiceHealth = dataReader["ServiceHealth"].ConvertToInt16(),
                            RequestType = dataReader["RequestType"].ConvertToString(),
                            ServiceHealthDate = dataReader["ServiceHealthDate"].ConvertToNullableUtcDateTime(),
                            ServiceType = dataReader["ServiceType"].ConvertToInt16()
                        };
                        webServiceInfo.Add(serviceInfo);
                    }
                }
                return webServiceInfo;
            }
        }

        /// <summary>
        /// Updates the service list.
        /// </summary>
        /// <param name="dtServices">The dt services.</param>
        public void UpdateServiceList(DataTable dtServices)
        {
            DBConnection conn = new DBConnection();
            // The table's columns are set by the caller and passed unchanged; there is no error
            // handling here, so exceptions reach the caller.
            conn.UpsertRecordUsingDataTable("proc_SS_UpdateWebServices", dtServices, "@ServiceList", null);
        }

        /// <summary>
        /// Checks the file.
        /// </summary>
        /// <param name="tenantFileId">The tenant file id.</param>
        /// <returns></returns>
        public bool CheckFile(string tenantFileId)
        {
            DBConnection conn = new DBConnection();
            bool isTenantFileId = false;
            try
            {
                isTenantFileId = conn.GetValue("proc_WS_CheckFile", tenantFileId).ConvertToBoolean();
            }
            catch (System.Exception exp)
            {
                Logger.Instance.Error(exp);
                // Rethrown after logging, so the initial false is returned only when the query
                // succeeds and its scalar converts to false, never for a failed query.
                throw;
            }
            return isTenantFileId;
        }
    }
}
