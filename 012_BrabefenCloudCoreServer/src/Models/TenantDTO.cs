/*
 * Plain serializable record of a tenant's name, active flag, company and region, with no behaviour
 * or validation of these values.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    public class TenantDTO
    {
        [DataMember]
        public String name { get; set; }

        [DataMember]
        public Boolean isActive { get; set; }

        [DataMember]
        public String company { get; set; }

        [DataMember]
        public String azureRegion { get; set; }
    }
 }
