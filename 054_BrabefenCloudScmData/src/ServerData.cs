/*
 * Reads server status and overall system health through stored procedures. Both methods log any
 * exception and return instead of rethrowing. On failure, a caller receives a partly filled list
 * or an empty health object and cannot tell that apart from a genuinely empty result.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.Data
{
    public class ServerData
    {
        public List<ServerInfo> GetServers()
        {
            DBConnection dataBase = new DBConnection();
            List<ServerInfo> serverStatusInfo = new List<ServerInfo>();
            try
            {
                // The procedure takes no arguments, and each row it returns becomes one
                // ServerInfo, in reader order.
                using (var dataReader = dataBase.GetDataReader("proc_SS_GetAllServer"))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            ServerInfo serverInfo = new ServerInfo();
                            serverInfo.ServerId = dataReader["ServerID"].ConvertToInt32();
                            // Active is read as an integer, not a bool.
                            serverInfo.Active = dataReader["Active"].ConvertToInt32();
                            serverInfo.HostName = dataReader["HostName"].ConvertToString();
                            // Read through the nullable conversion helper, so a database null
                            // stays null instead of becoming a default date.
                            serverInfo.HeartBeat = dataReader["HeartBeat"].ConvertToNullableUtcDateTime();
                            serverInfo.IPAddress = dataReader["IPAddress"].ConvertToString();

                            serverStatusInfo.Add(serverInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return serverStatusInfo;
        }

        public SystemHealthInfo GetSystemHealthStatus()
        {
            DBConnection dataBase = new DBConnection();
            SystemHealthInfo serverStatusInfo = new SystemHealthInfo();
            try
            {
                using (var dataReader = dataBase.GetDataReader("proc_GetSystemHealth"))
                {
                    if (dataReader != null)
                    {
                        // Only the first row is read; any further rows are ignored.
                        if (dataReader.Read())
                        {
                            serverStatusInfo.Health = dataReader["Health"].ConvertToString();
                            serverStatusInfo.Message = dataReader["Message"].ConvertToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return serverStatusInfo;
        }
    }
}
