/*
 * Common metadata a resource can carry. The timestamps are nullable, so an absent date is null
 * rather than a default value.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Interfaces
{
    public interface IAutoProperties
    {
        DateTime? Created { get; set; }
        DateTime? LastModified { get; set; }
        long Size { get; set; }
        String CreatedBy { get; set; }
        String ModifiedBy { get; set; }
        IReadOnlyDictionary<String, Object> Properties { get; }
    }
}
