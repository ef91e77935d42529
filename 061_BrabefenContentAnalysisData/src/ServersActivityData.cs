namespace Brabefen.ContentAnalysis.Data
{
    using System;
    using Common.Entities;
    using Common.Interfaces;
    using Utility;

    /// <summary>
    /// To carry out operations related to Server Activities
    /// </summary>
    public class ServersActivityData
    {
        /// <summary>
        /// Insert Servers Activity
        /// </summary>
        public bool InsertServerActivity(IServerActivity activityInfo)
        {
            DBConnection conn = new DBConnection();

            return Convert.ToBoolean(conn.InsertRecord("proc_SS_InsertServersActivity", activityInfo.ServerId, activityInfo.JobId, activityInfo.JobType));
        }

        /// <summary>
        /// Deletes Server Activity for Specific JobId
        /// </summary>
        public void DeleteServerActivity(IServerActivity activityInfo)
        {
            DBConnection conn = new DBConnection();
            try
            {
                conn.DeleteRecord("proc_SS_DeleteServersActivity", activityInfo.ServerId, activityInfo.JobId);
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }
        }

        /// <summary>
        /// Updates Server in activity
        /// </summary>
        public int UpdateServerActivityHeartBeat(IServerActivity activityInfo)
        {
            DBConnection conn = new DBConnection();
            return conn.UpdateRecord("proc_SS_UpdateServersActivityHeartBeat", activityInfo.JobId, activityInfo.JobType, activityInfo.ServerId, activityInfo.Remarks);
        }

        /// <summary>
        ///  To Get Server Acrivities by serverId
        /// </summary>
        public int? GetServerActivity(int serverId)
        {
            DBConnection conn = new DBConnection();
            return conn.GetValue("proc_SS_GetActivityById", serverId).ConvertToNullableInt32();
        }
    }
}
