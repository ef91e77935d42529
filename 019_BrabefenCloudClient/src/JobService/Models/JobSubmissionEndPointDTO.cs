/*
 * Describes one end of a job route: the resource and its type, the connection used to reach it, a
 * user id and a list of configuration options.
 */
using Brabefen.Cloud.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    /// <summary>
    ///     Data Transfer Object for a JobSubmission
    /// </summary>
    public class JobSubmissionEndPointDTO
    {   
        public JobSubmissionEndPointDTO()
        {
            // configOptions starts as an empty list of ConfigOptionDTO.
            configOptions = new List<ConfigOptionDTO>();
        }

        public string id { get; set; }

        public string name { get; set; }

        public PlatformResourceType resourceType { get; set; }

        public Guid connectionId { get; set; }

        public string connectionUri { get; set; }

        public string connectionName { get; set; }

        public string resourceUrl { get; set; }

        public string asUserId { get; set; }

        public IList<ConfigOptionDTO> configOptions { get; set; }
    }
}
