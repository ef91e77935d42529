/*
 * Holds the connection string and the administrator account and password used to reach a farm. The
 * parameterless constructor starts all three as empty strings; the other stores its arguments
 * unchanged, nulls included.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class FarmConnectionMetadata
    {
        public string ConnectionString { get; set; }

        public string AdminisratorAccount { get; set; }

        public string AdministratorPassword { get; set; }

        public FarmConnectionMetadata()
        {
            ConnectionString = string.Empty;
            AdministratorPassword = string.Empty;
            AdminisratorAccount = string.Empty;
        }

        public FarmConnectionMetadata(string connectionString, string spAdministrator, string spAdministratorPassword)
        {
            ConnectionString = connectionString;
            AdminisratorAccount = spAdministrator;
            AdministratorPassword = spAdministratorPassword;
        }
    }
}
