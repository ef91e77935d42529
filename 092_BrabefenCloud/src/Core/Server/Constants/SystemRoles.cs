using System;

namespace Brabefen.Cloud.Core.Server.Constants
{
    /// <summary>Ids of the platform's built-in roles, as user contexts and role claims carry them.</summary>
    public static class SystemRoles
    {
        public static readonly Guid TenantAdmins = new Guid("5b1f0c2e-7d43-4a8e-9c61-2f0a8e4b7d10");
        public static readonly Guid Operators = new Guid("8e3a6d91-0c5b-4f27-b4e8-61d9a2c7f3b5");
        public static readonly Guid SystemComponents = new Guid("c4d27e05-93b8-4e1a-a6f0-7b85e2d1c968");
    }
}
