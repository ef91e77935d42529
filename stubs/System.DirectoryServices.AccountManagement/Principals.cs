// Stands in for System.DirectoryServices.AccountManagement (PrincipalContext, UserPrincipal), which Mono does not ship.
// A Machine context reads the local accounts (/etc/passwd, full name from the GECOS field); no domain controller
// can be reached here, so a Domain context fails as it would on a machine outside a domain.
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }

            ContextType = contextType;
            Name = name ?? Environment.MachineName;
        }

        public ContextType ContextType { get; }

        public string Name { get; }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : IDisposable
    {
        public string SamAccountName { get; private set; }

        public string DisplayName { get; private set; }

        public string GivenName { get; private set; }

        public string Surname { get; private set; }

        public string EmailAddress { get; private set; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var name = identityValue?.Split('\\').Last();
            if (context == null || string.IsNullOrEmpty(name) || !File.Exists("/etc/passwd"))
            {
                return null;
            }

            var fields = File.ReadLines("/etc/passwd").Select(l => l.Split(':'))
                .FirstOrDefault(f => f.Length > 4 && string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase));
            if (fields == null)
            {
                return null;
            }

            var fullName = fields[4].Split(',')[0].Trim();
            var parts = fullName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            return new UserPrincipal
            {
                SamAccountName = fields[0],
                DisplayName = fullName.Length > 0 ? fullName : fields[0],
                GivenName = parts.Length > 0 ? parts[0] : null,
                Surname = parts.Length > 1 ? parts[1] : null
            };
        }

        public void Dispose()
        {
        }
    }
}
