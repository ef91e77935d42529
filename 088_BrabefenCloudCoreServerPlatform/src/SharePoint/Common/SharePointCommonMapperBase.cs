/*
 * Base for mappers that keeps the platform type and resource type for subclasses. The one-argument
 * MapFrom delegates to the two-argument overload and passes a factory that creates a new TOut,
 * which is why TOut needs a parameterless constructor.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    public abstract partial class SharePointCommonMapperBase<TIn, TOut> : IMapper<TIn, TOut> where TOut : new()
    {
        protected readonly PlatformType _platformType;
        protected readonly PlatformResourceType _platformResourceType;

        public SharePointCommonMapperBase(PlatformType platformType, PlatformResourceType platformResourceType)
        {
            _platformType = platformType;
            _platformResourceType = platformResourceType;
        }

        public virtual TOut MapFrom(TIn input)
        {
            return MapFrom(input, () => new TOut());
        }
    }
}
