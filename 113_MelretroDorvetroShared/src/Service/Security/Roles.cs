// The roles the management service's contract names (aliased in IManagementServiceConsole).
// No caller reads a member yet.
namespace Melretro.Dorvetro.Shared.Service.Security
{
    public static class Roles
    {
    }
}
