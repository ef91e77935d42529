/*
 * Serializable PBException subtype that only passes a message to its base constructor.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;

    [Serializable]
    public class VssWriterNotStarted : PBException
    {
        public VssWriterNotStarted(string message)
            : base(message)
        {
        }
    }
}
