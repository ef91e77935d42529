/*
 * Reads Drive user fields for the file, folder and version mappers. It returns the last modifier's
 * email and, for unshared items, the first owner's email.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Google
{
    internal static class Utilities
    {
        private const string LASTMODIFYING_USER = "lastModifyingUser";
        private const string EMAIL_ADDRESS = "emailAddress";
        private const string SHARED = "shared";
        private const string OWNERS = "owners";
       
        /// <summary>
        /// Returns null when lastModifyingUser is missing, is not a dictionary, or has no
        /// emailAddress.
        /// </summary>
        internal static string GetModifiedBy(Dictionary<string, object> input)
        {
            string modifiedBy = null;
            if (input.ContainsKey(LASTMODIFYING_USER))
            {
                Dictionary<string, object> user = input[LASTMODIFYING_USER] as Dictionary<string, object>;

                if (user != null && user.ContainsKey(EMAIL_ADDRESS))
                {
                    modifiedBy = Convert.ToString(user[EMAIL_ADDRESS]);
                }
            }
            return modifiedBy;
        }

        /// <summary>
        /// The shared key must be present, and shared items always get null. Otherwise the first
        /// owner's emailAddress is used. Null is returned for an empty owners list or an owner
        /// without an email.
        /// </summary>
        internal static string GetCreatedBy(Dictionary<string, object> input)
        {
            string createdBy = null;
            if (!Convert.ToBoolean(input[SHARED]))
            {
                ArrayList owners = (input[OWNERS] as ArrayList);
                if (owners != null && owners.Count > 0)
                {
                    Dictionary<string, object> user = owners[0] as Dictionary<string, object>;
                    if (user != null&& user.ContainsKey(EMAIL_ADDRESS))
                    {
                        createdBy = Convert.ToString(user[EMAIL_ADDRESS]);
                    }
                }
            }
            return createdBy;
        }
    }
}
