// What a management service throws when its repository database cannot take a backup service's statuses.
using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared
{
    /// <summary>The management service's repository database cannot be reached.</summary>
    [Serializable]
    public class RepositoryNotAvailableException : PBException
    {
        public RepositoryNotAvailableException(string message) : base(message) { }
        protected RepositoryNotAvailableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>The management service's repository database is of a version it cannot use.</summary>
    [Serializable]
    public class RepositoryVersionIncompatibleException : PBException
    {
        public RepositoryVersionIncompatibleException(string message) : base(message) { }
        protected RepositoryVersionIncompatibleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
