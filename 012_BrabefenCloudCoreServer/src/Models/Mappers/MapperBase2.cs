/*
 * Abstract mapper base whose one-argument MapFrom creates the output with TOut's parameterless
 * constructor and passes that factory to the two-argument overload, which subclasses override to
 * do the mapping.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity.Utility;
using System;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public abstract class MapperBase2<TIn, TOut> : IMapper<TIn, TOut>
        where TOut : new()
    {
        public MapperBase2() : base() { }
        public virtual TOut MapFrom(TIn input)
        {
            return MapFrom(input, () => { return new TOut(); });
        }

        public virtual TOut MapFrom(TIn input, System.Func<TOut> creator)
        {
            throw new System.NotImplementedException();
        }
    }
}
