// Namespaces some mappers name in a using directive though no type of theirs lives there.
namespace Brabefen.Cloud.Core.Server.Models.Json { }
namespace Brabefen.Cloud.Core.Server.Interfaces.Utils { }
namespace Brabefen.Cloud.Core.Server.Interfaces.Core { }
