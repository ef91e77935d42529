/*
 * Keeps the server registry in the database. Servers upsert themselves, send heartbeats, change
 * status and take tenant jobs, while other methods list servers, their activities and dead
 * servers, and report system health. Every method makes its own DBConnection and calls one stored
 * procedure, so nothing is shared between calls. Error handling varies: heartbeat, status and
 * tenant-detail writes and GetServers log and continue; AssignJobToServer and
 * GetSystemHealthStatus log and rethrow; CheckAnyJobRunning reports true on failure; the rest pass
 * exceptions through.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class ServerData
    {
        #region Upsert Server    
        /// <summary>
        /// Sends Active, HostName and IPAddress, and returns the procedure's result converted to an
        /// int.
        /// </summary>
        public int UpsertServer(ServerInfo serverInfo)
        {
            var dbConnection = new DBConnection();
            return dbConnection.InsertRecord("proc_SS_UpsertServer", serverInfo.Active, serverInfo.HostName
                                            , serverInfo.IPAddress).ConvertToInt32();
        }
        #endregion

        #region Update Server Heart Beat       
        /// <summary>
        /// A failed heartbeat is only logged, so the caller keeps running.
        /// </summary>
        public void UpdateServerHeartbeat(int serverId)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_UpdateHeartBeat", serverId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
        #endregion

        #region Get Server    
        /// <summary>
        /// Reads only the first row and returns null when the reader is null or empty. Its
        /// conversions differ from GetServers: HeartBeat uses ConvertToDateTime, and the tenant
        /// fields use ConvertToNullableString.
        /// </summary>
        public ServerInfo GetServer(int serverId)
        {
            var dbConnection = new DBConnection();
            using (var dataReader = dbConnection.GetDataReader("proc_SS_GetServer", serverId))
            {
                // When Read() returns false there is no matching row, and control falls through to
                // the null return.
                if (dataReader != null && dataReader.Read())
                {
                    return new ServerInfo
                    {
                        ServerId = dataReader["ServerID"].ConvertToInt32(),
                        Active = dataReader["Active"].ConvertToInt32(),
                        HostName = dataReader["HostName"].ConvertToString(),
                        IPAddress = dataReader["IPAddress"].ConvertToString(),
                        HeartBeat = dataReader["HeartBeat"].ConvertToDateTime(),
                        TenantId = dataReader["TenantId"].ConvertToNullableString(),
                        TenantJobId = dataReader["TenantJobId"].ConvertToNullableString()                        
                    };
                }
            }
            return null;
        }
        #endregion

        #region Update Tenant Detail    
        /// <summary>
        /// Writes the server's tenant and job IDs, and any failure is logged and swallowed.
        /// AssignJobToServer passes the same three values to a different procedure but rethrows
        /// instead.
        /// </summary>
        public void UpdateTenantDetail(ServerInfo serverInfo)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_UpdateServerTenantDetail",
                    serverInfo.ServerId, serverInfo.TenantId, serverInfo.TenantJobId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }

        }
        #endregion

        #region Check Dead Server    
        /// <summary>
        /// Collects the TmpIPAddress of every row the status procedure returns. A null reader gives
        /// an empty list, and errors propagate.
        /// </summary>
        public List<string> CheckDeadServer()
        {
            var dbConnection = new DBConnection();
            List<string> result = new List<string>();

            using (var dataReader = dbConnection.GetDataReader("proc_SS_CheckServerStatus"))
            {
                // The null test in the loop condition lets the using block accept a null reader
                // without throwing.
                while (dataReader != null && dataReader.Read())
                {
                    // The ServerInfo only carries the address into the list and is then discarded.
                    var serverInfo = new ServerInfo();
                    serverInfo.IPAddress = dataReader["TmpIPAddress"].ConvertToString();
                    result.Add(serverInfo.IPAddress);
                }
            }
            return result;
        }
        #endregion

        #region Get All Server
        /// <summary>
        /// Any failure is logged and swallowed. The caller then gets the servers mapped before the
        /// error, possibly none, rather than an exception.
        /// </summary>
        public List<ServerInfo> GetServers()
        {
            var dbConnection = new DBConnection();
            List<ServerInfo> result = new List<ServerInfo>();
            try
            {
                using (var datareader = dbConnection.GetDataReader("proc_SS_GetAllServer"))
                {
                    if (datareader != null)
                    {
                        while (datareader.Read())
                        {
                            var serverInfo = new ServerInfo
                            {
                                ServerId = datareader["ServerID"].ConvertToInt32(),
                                Active = datareader["Active"].ConvertToInt32(),
                                HostName = datareader["HostName"].ConvertToString(),
                                HeartBeat = datareader["HeartBeat"].ConvertToNullableUtcDateTime(),
                                IPAddress = datareader["IPAddress"].ConvertToString(),
                                TenantId = datareader["TenantId"].ConvertToString(),
                                TenantJobId = datareader["TenantJobId"].ConvertToString(),
                                Remarks = datareader["Remarks"].ConvertToString()
                            };

                            result.Add(serverInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return result;
        }
        #endregion

        #region Server Activity
        /// <summary>
        /// Maps each activity row, reading JobId as a Guid and HeartBeat as a nullable UTC time.
        /// There is no catch, so errors reach the caller.
        /// </summary>
        public List<ServerActivityInfo> GetServerActivities()
        {
            var dbConnection = new DBConnection();
            var result = new List<ServerActivityInfo>();
            using (var dataReader = dbConnection.GetDataReader("proc_SS_GetServerActivities"))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var serverInfo = new ServerActivityInfo
                        {
                            ServerId = dataReader["ServerID"].ConvertToInt32(),
                            JobId = dataReader["JobId"].ConvertToGuid(),
                            JobType = dataReader["JobType"].ConvertToInt32(),
                            HeartBeat = dataReader["HeartBeat"].ConvertToNullableUtcDateTime(),
                            Remarks = dataReader["Remarks"].ConvertToString()
                        };

                        result.Add(serverInfo);
                    }
                }
            }
            return result;
        }
        #endregion

        #region Update Server Status       
        /// <summary>
        /// Passes the status as its int value. Failures are logged only.
        /// </summary>
        public void UpdateServerStatus(int serverId, ServerStatus status)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_UpdateServerStatus", serverId, (int)status);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
        #endregion

        #region Update All Server Status       
        /// <summary>
        /// Sends only the status value, with no server ID, in a single procedure call. Failures are
        /// logged only.
        /// </summary>
        public void UpdateAllServerStatus(ServerStatus status)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_UpdateAllServerStatus", (int)status);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
        #endregion

        #region Check Any Job Running    
        /// <summary>
        /// True when the procedure's count for this server is above zero. A failed query also
        /// returns true, so an error reads as a job running rather than as an idle server.
        /// </summary>
        public bool CheckAnyJobRunning(IServerActivity serverActivity)
        {
            var dbConnection = new DBConnection();
            try
            {
                if (dbConnection.GetValue("proc_SS_CheckAnyJobRunning", serverActivity.ServerId).ConvertToInt32() > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return true;
            }
            return false;
        }
        #endregion

        #region Assign Job To Server
        public void AssignJobToServer(ServerInfo server)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_AssignJobToServer", server.ServerId, server.TenantId, server.TenantJobId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }
        #endregion

        #region Get System Health Status    
        /// <summary>
        /// Reads only the first row. With no row or a null reader, it returns a new
        /// SystemHealthInfo whose Health and Message are unset. Failures are logged and rethrown.
        /// </summary>
        public SystemHealthInfo GetSystemHealthStatus()
        {
            var dbConnection = new DBConnection();
            var result = new SystemHealthInfo();
            try
            {
                using (var dataReader = dbConnection.GetDataReader("proc_GetSystemHealth"))
                {
                    if (dataReader != null && dataReader.Read())
                    {
                        result.Health = dataReader["Health"].ConvertToString();
                        result.Message = dataReader["Message"].ConvertToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return result;
        }
        #endregion
    }
}
