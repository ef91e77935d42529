// Namespaces this service's files open with `using` that no file declares; nothing of theirs is used.
namespace Melretro.Dorvetro.Shared.Licensing { }
namespace Melretro.Dorvetro.Shared.Logging { }
namespace Melretro.Dorvetro.Shared.Configuration { }
