/*
 * Looks up a user by Username and fills the caller's AuthorizedUserInfo with UserType and Role
 * from the first matching row, returning null when there is no match.
 */
namespace Brabefen.ContentAnalysis.Data
{
    using System;
    using System.Data;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To carry out user operations.
    /// </summary>
    public class UsersData
    {
        /// <summary>
        /// Checks the user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public AuthorizedUserInfo CheckUser(AuthorizedUserInfo user)
        {
            IDataReader dataReader = null;
            DBConnection conn = new DBConnection();
            try
            {
                // Only Username is sent, and the returned object is the same instance that was
                // passed in.
                dataReader = conn.GetDataReader("proc_GetUser", user.Username);
                if (dataReader != null && dataReader.Read())
                {
                    user.UserType = dataReader["UserType"].ConvertToInt16();
                    user.Role = dataReader["Role"].ConvertToInt16();
                    // Returning inside try still runs the finally block, so the reader is closed
                    // on this path too.
                    return user;
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            // Null means either no row was found or the lookup failed; failures are logged, not
            // thrown, so callers cannot tell the two apart.
            return null;
        }
    }
}
