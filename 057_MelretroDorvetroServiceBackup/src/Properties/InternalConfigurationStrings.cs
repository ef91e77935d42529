namespace Melretro.Dorvetro.Service.Backup.Properties
{
    /// <summary>The service's internal configuration strings; the providers name the class in a using alias and call none yet.</summary>
    internal static class InternalConfigurationStrings
    {
    }
}
