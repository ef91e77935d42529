using System.Collections.Generic;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>A provider that knows the farm's SQL servers and their content databases.</summary>
    public interface ISQLService
    {
        IList<SQLServer> GetSqlServers();
    }
}
