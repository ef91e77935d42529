// Namespaces the connector names in a using directive though no type of theirs lives there.
namespace Brabefen.Cloud.Core.Server.Sync { }
namespace Brabefen.Cloud.Metric.Client.Contracts { }
namespace Brabefen.Cloud.Core.Interfaces.Models { }
