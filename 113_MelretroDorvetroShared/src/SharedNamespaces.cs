// Namespaces the shared layer's files open with `using`.
namespace Melretro.Dorvetro.Shared.SharePoint { }
namespace Melretro.Dorvetro.Shared.Service.Security { }
namespace Melretro.Dorvetro.Shared.Operations { }
namespace Melretro.Dorvetro.Shared.Exceptions { }
namespace Melretro.Dorvetro.Shared.CrossProcess.Messages { }
namespace Melretro.Dorvetro.Shared.SiteCollectionCache { }
namespace Melretro.Dorvetro.Shared.SP { }
namespace Melretro.Dorvetro.Shared.Restrictions { }
namespace Melretro.Dorvetro.Shared.LicenseValidator { }
namespace Melretro.Dorvetro.Shared.VSS.ExportImport { }
namespace Melretro.Dorvetro.Shared.DorvetroCoreClasses { }
namespace Melretro.Dorvetro.Shared.Config { }
namespace Melretro.Dorvetro.CommonInfoStore { }
