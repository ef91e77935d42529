using System.Runtime.CompilerServices;

// The content-database provider shares this provider's strings and list item cache.
[assembly: InternalsVisibleTo("PBCdbBackup")]
[assembly: InternalsVisibleTo("Backup.Tests")]
