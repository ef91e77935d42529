/*
 * Generic wrapper whose lowercase value list matches the OData JSON collection payload.
 */
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class ODataResposneObject<T>
    {
        public List<T> value { get; set; }
    }
}
