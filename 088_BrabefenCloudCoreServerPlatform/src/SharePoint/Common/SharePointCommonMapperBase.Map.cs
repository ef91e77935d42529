using System;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    public abstract partial class SharePointCommonMapperBase<TIn, TOut>
    {
        /// <summary>Maps the input onto the object <paramref name="creator"/> makes.</summary>
        public abstract TOut MapFrom(TIn input, Func<TOut> creator);
    }
}
