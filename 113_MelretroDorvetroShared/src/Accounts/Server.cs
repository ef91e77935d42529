using System;
using System.Management;
using System.Net.NetworkInformation;

namespace Melretro.Dorvetro.Shared.Accounts
{
    /// <summary>The role of a computer in its domain, as Win32_ComputerSystem.DomainRole reports it.</summary>
    public enum OSDomainRole
    {
        StandaloneWorkstation = 0,
        MemberWorkstation = 1,
        StandaloneServer = 2,
        MemberServer = 3,
        BackupDomainController = 4,
        PrimaryDomainController = 5
    }

    /// <summary>
    /// A computer of the network, with its domain role and domain name read through WMI (with the given credentials, or
    /// the caller's when none are given). Where WMI cannot answer, it is taken for a standalone server of the local domain.
    /// </summary>
    public class Server
    {
        private bool loaded;
        private OSDomainRole domainRole;
        private string domainName;

        public Server(string name, string domain, string username, string password)
        {
            Name = name;
            Domain = domain;
            Username = username;
            Password = password;
        }

        public string Name { get; private set; }
        public string Domain { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        public OSDomainRole DomainRole
        {
            get { Load(); return domainRole; }
        }

        public string DomainName
        {
            get { Load(); return domainName; }
        }

        private void Load()
        {
            if (loaded)
            {
                return;
            }
            domainRole = OSDomainRole.StandaloneServer;
            domainName = Domain;
            try
            {
                var options = new ConnectionOptions();
                if (!string.IsNullOrEmpty(Username))
                {
                    options.Username = string.IsNullOrEmpty(Domain) ? Username : Domain + "\\" + Username;
                    options.Password = Password;
                }
                var scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", Name), options);
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DomainRole, Domain FROM Win32_ComputerSystem")))
                {
                    foreach (ManagementObject system in searcher.Get())
                    {
                        domainRole = (OSDomainRole)Convert.ToInt32(system["DomainRole"]);
                        domainName = Convert.ToString(system["Domain"]);
                    }
                }
            }
            catch (Exception)
            {
                if (string.IsNullOrEmpty(domainName))
                {
                    domainName = IsLocal() ? LocalDomainName() : null;
                }
            }
            loaded = true;
        }

        private bool IsLocal()
        {
            return string.IsNullOrEmpty(Name) || Name == "." || string.Equals(Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalDomainName()
        {
            var dnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return string.IsNullOrEmpty(dnsDomain) ? Environment.UserDomainName : dnsDomain;
        }
    }
}
