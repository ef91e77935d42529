/*
 * Marks a request parameter that forms the body and carries its own headers.
 */
using System.Collections.Generic;

namespace Brabefen.Cloud.Client
{
    public interface IBodyParameter : IRequestParameter
    {
        IDictionary<string, string> Headers { get; }
    }
}
