using Microsoft.Practices.Unity;

using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Facilitates properties based mapping between distinct object instances.
    /// </summary>
    public abstract partial class MapperBase<TIn, TOut> : IMapper<TIn, TOut>
    {   
        /// <summary>
        /// DI Factory instance
        /// </summary>
        protected ICoreServiceFactory _factory;
        
        /// <summary>
        /// Instantiates new mapper with the given factory instance.
        /// </summary>
        /// <param name="factory"></param>
        public MapperBase(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Will create a new TOut instance using UnityContainer instance from mapper, and will
        /// map it from the given TIn object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual TOut MapFrom( TIn input)
        {
            return MapFrom(input, () => { return _factory.Resolve<TOut>(); });
        }
    }

}
