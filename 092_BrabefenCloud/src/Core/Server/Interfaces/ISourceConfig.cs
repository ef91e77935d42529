/*
 * Ties a location to config options, an optional connection id and the id of a user to act as.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    using Brabefen.Cloud.Core.Interfaces;

    public interface ISourceConfig
    {
        IList<IConfigOption> ConfigOptions { get; set; }
        ILocation Location { get; set; }
        Guid? ConnectionId { get; set; }
        string AsUserId { get; set; }
    }
}
