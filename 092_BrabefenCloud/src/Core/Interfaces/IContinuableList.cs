/*
 * Pairs a list of Resources with a ContinuationToken string, and both are settable.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Interfaces
{
    public interface IContinuableList<T>
    {
        IList<T> Resources { get; set; }
        String ContinuationToken { get; set; }
    }
}
