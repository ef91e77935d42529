using System.Runtime.CompilerServices;

// The provider plug-ins derive from and call this service's internal types.
[assembly: InternalsVisibleTo("PBContentBackup")]
[assembly: InternalsVisibleTo("PBVSSBackup")]
[assembly: InternalsVisibleTo("PBCdbBackup")]
[assembly: InternalsVisibleTo("Backup.Tests")]
