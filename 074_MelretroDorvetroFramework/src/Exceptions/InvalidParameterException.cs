using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Framework
{
    /// <summary>A request to the restore framework lacks a value it needs.</summary>
    [Serializable]
    public class InvalidParameterException : PBException
    {
        public InvalidParameterException(string message) : base(message) { }
    }
}
