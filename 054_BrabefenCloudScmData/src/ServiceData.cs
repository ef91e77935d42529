/*
 * Lists the registered web services from a stored procedure, mapping each row to a ServiceInfo.
 * The reader is held in a local and released in a finally block, so it is closed and disposed
 * whether the loop completes or throws. Exceptions are logged and swallowed, so a failure yields
 * whatever services were read before it.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;


namespace Brabefen.Cloud.Scm.Data
{
    public class ServiceData
    {
        public List<ServiceInfo> GetWebServiceList()
        {
            IDataReader dataReader = null;
            List<ServiceInfo> webServices = new List<ServiceInfo>();
            DBConnection dataBase = new DBConnection();
            try
            {
                dataReader = dataBase.GetDataReader("proc_SS_GetWebServices");
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        ServiceInfo service = new ServiceInfo();
                        service.ServiceId = dataReader["ServiceID"].ConvertToInt32();
                        service.ServiceEndPoint = dataReader["ServiceEndpoint"].ConvertToString();
                        service.ServiceName = dataReader["ServiceName"].ConvertToString();
                        // ServiceHealth and ServiceType are both read as 16-bit integers.
                        service.ServiceHealth = dataReader["ServiceHealth"].ConvertToInt16();
                        service.RequestType = dataReader["RequestType"].ConvertToString();
                        service.ServiceHealthDate = dataReader["ServiceHealthDate"].ConvertToNullableUtcDateTime();
                        service.ServiceType = dataReader["ServiceType"].ConvertToInt16();
                        webServices.Add(service);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                // The null check covers the case where GetDataReader threw or returned null,
                // leaving nothing to release.
                if (dataReader != null)
                {
                    // Close is followed by Dispose to release the reader and its results.
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return webServices;
        }
    }
}
