// Namespaces the content-database provider's files open with `using`.
namespace Melretro.Dorvetro.Framework.Clr { }
namespace Melretro.Dorvetro.Framework.Utilities { }
namespace Melretro.Dorvetro.Service.Backup.Partial.Providers { }
namespace Melretro.Dorvetro.Service.Backup.VSS.Vssapi { }
namespace Melretro.Dorvetro.Shared.SPWrappers.XML { }
namespace Melretro.Dorvetro.Shared.SPWrappers.Live.Admin { }
