/*
 * Carries a job definition between client and service: identity, flow name and arguments, routes,
 * schedules and status. Most properties use lowercase names, unlike Schedules, and every one is
 * read-write.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Client.JobService.Interfaces
{
    public interface IJobDefinitionDTO
    {
        DateTimeOffset created { get; set; }
        string description { get; set; }
        /// <summary>
        /// flowArgs is an ODataPropertyBag of strings, while metrics holds arbitrary object values
        /// keyed by string.
        /// </summary>
        ODataPropertyBag<string> flowArgs { get; set; }
        string flowname { get; set; }
        Guid id { get; set; }
        Dictionary<string, object> metrics { get; set; }
        DateTimeOffset? modified { get; set; }
        string name { get; set; }
        bool runExclusive { get; set; }
        List<JobSubmissionRouteDTO> routes { get; set; }
        DateTimeOffset? scheduledFor { get; set; }
        string status { get; set; }
        string submittedBy { get; set; }
        string viewModel { get; set; }
        List<ScheduleDTO> Schedules { get; set; }
        string scheduleTypeString { get; set; }
    }
}
