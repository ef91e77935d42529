using System;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public abstract partial class MapperBase<TIn, TOut>
    {
        /// <summary>Maps the input onto the object the creator makes.</summary>
        public abstract TOut MapFrom(TIn input, Func<TOut> creator);
    }
}
