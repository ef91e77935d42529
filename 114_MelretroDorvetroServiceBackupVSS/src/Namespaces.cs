// Namespaces this provider's files open with `using` that no file declares.
namespace Melretro.Dorvetro.Service.Backup.VSS.ApplicationService { }
namespace Melretro.Dorvetro.Service.Backup.VSS.ContentDatabases { }
namespace Melretro.Dorvetro.Service.Backup.VSS.OSearch14 { }
namespace Melretro.Dorvetro.Service.Backup.VSS.OSearch15 { }
namespace Melretro.Dorvetro.Service.Backup.VSS.SPSearch4 { }
namespace Melretro.Dorvetro.Service.Backup.VSS.ProtectionProviders { }
namespace Melretro.Dorvetro.Service.Backup.VSS.Repair { }
namespace Melretro.Dorvetro.Service.Configuration { }
namespace Melretro.Dorvetro.Service.VSS { }
namespace Melretro.Dorvetro.Service.SmbMountService { }
namespace Melretro.Dorvetro.Shared.Properties { }
namespace Melretro.Dorvetro.Shared.Extensions { }
namespace Melretro.Dorvetro.Shared.VSS.SPVssWriter { }
namespace Melretro.Dorvetro.Shared.VSS.Exceptions { }
namespace Melretro.Dorvetro.Shared.VSS.Writers { }
namespace Melretro.IO.Compression { }
namespace Melretro.Dorvetro.Service.Configuration.Settings { }
