/*
 * Holds a single content type name; ResultInfo keeps a list of these for each profile result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class FileContentTypeInfo
    {
        

        /// <summary>
        /// The suppression covers the CA1721 rule, which flags the Type property because its name
        /// matches GetType.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]

        public String Type { get; set; }
    }
}
