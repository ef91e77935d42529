using System.Runtime.CompilerServices;

// The content-database provider shares this provider's strings.
[assembly: InternalsVisibleTo("PBCdbBackup")]
[assembly: InternalsVisibleTo("Backup.Tests")]
