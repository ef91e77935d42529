/*
 * Contact entry with a name and an email, identified by a Guid. The constructor generates a new
 * Guid each time and stores the name and email unchecked. Every property has a setter, so a caller
 * can replace the generated Guid with an existing one.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class ManagementContactCard
    {
        private Guid managementContactCardGuid;

        private String name;

        private String email;

        public Guid ManagementContactCardGuid
        {
            get
            {
                return managementContactCardGuid;
            }

            set
            {
                managementContactCardGuid = value;
            }
        }

        public String Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public String Email
        {
            get
            {
                return email;
            }

            set
            {
                email = value;
            }
        }

        public ManagementContactCard(String name, String email)
        {
            this.name = name;
            this.email = email;
            this.managementContactCardGuid = Guid.NewGuid();
        }
    }
}
