/*
 * Sealed, serializable PBException subtype that only passes a message to its base constructor.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;

    [Serializable]
    public sealed class ManagementServiceIncompatibleException : PBException
    {
        public ManagementServiceIncompatibleException(string message)
            : base(message)
        {
        }
    }
}
