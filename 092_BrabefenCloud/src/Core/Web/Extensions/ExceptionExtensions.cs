using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web.Extensions
{
    public static class ExceptionExtensions
    {
        public static bool IsSocketException(this Exception ex)
        {
            return Chain(ex).Any(e => e is SocketException);
        }

        /// <summary>True for a failure to reach the server (refused, reset or lost connection).</summary>
        public static bool IsConnectionException(this Exception ex)
        {
            return Chain(ex).Any(e => e is System.Net.WebException we && we.Status != System.Net.WebExceptionStatus.ProtocolError
                || e is System.Net.Http.HttpRequestException || e is System.IO.IOException);
        }

        private static IEnumerable<Exception> Chain(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException) yield return e;
        }
    }
}
