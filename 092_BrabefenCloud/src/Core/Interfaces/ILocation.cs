/*
 * A named item on a platform, built on IResource. IsContainer is read-only, and ParentReference is
 * a list, so it can hold several parent references.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Interfaces
{
    public interface ILocation : IResource
    {
        String Name { get; set; }
        Boolean IsContainer { get; }
        PlatformType Platform { get; set; }
        PlatformResourceType ResourceType { get; set; }        
        List<String> ParentReference { get; set; }
        String ResourceUrl { get; set; }
        Boolean IsDeleted { get; set; }
    }
}
