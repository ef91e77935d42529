using Brabefen.Cloud.Core.Server.Interfaces;
using System;

namespace Brabefen.Cloud.Core.Server.Models
{
    public abstract class SimpleTenantDataEntity : ITenantDataEntity
    {
        /// <summary>
        /// The tenant who owns this object
        /// </summary>
        public string Tenant
        {
            get;
            set;
        }

        /// <summary>
        /// When the record was created.
        /// </summary>
        public DateTime? Created
        {
            get;
            set;
        }

        /// <summary>
        /// When the record was last modified.
        /// </summary>
        public DateTime? LastModified
        {
            get;
            set;
        }
    }
}
