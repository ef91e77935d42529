using System;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public abstract partial class MapperBase<TIn, TOut>
    {
        /// <summary>Maps the input onto the object the creator makes; a mapper overrides this form or <c>MapFrom(input)</c>.</summary>
        public virtual TOut MapFrom(TIn input, Func<TOut> creator) => MapFrom(input);
    }
}
