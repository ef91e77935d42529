using System;
using System.Collections.Generic;
using System.Web.Http.Filters;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>An attribute that names the filter (created by MxInjectableApiFilterProvider) which enforces it.</summary>
    public interface IBrabefenFilterAttribute
    {
        Type FilterType { get; }
    }

    /// <summary>A filter that receives the attributes of its type found on the action.</summary>
    public interface IBrabefenFilter<T> : IFilter where T : IBrabefenFilterAttribute
    {
        IEnumerable<T> Attributes { get; set; }
    }
}
