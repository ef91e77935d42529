using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Backup.Tests")]
