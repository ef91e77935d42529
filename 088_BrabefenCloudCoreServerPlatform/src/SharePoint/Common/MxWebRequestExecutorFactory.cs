/*
 * A CSOM executor factory that OperationScope assigns to its ClientContext, so every request it
 * sends goes through an MxWebRequestExecutor sharing one retry factory.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.SharePoint.Client;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    internal class MxWebRequestExecutorFactory : WebRequestExecutorFactory
    {
        IRetryFactory _retryFactory;

        /// <summary>
        /// Checks the same arguments as the executor constructor, so invalid input fails here
        /// before anything is built.
        /// </summary>
        public override WebRequestExecutor CreateWebRequestExecutor(ClientRuntimeContext context, string requestUrl)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (string.IsNullOrEmpty(requestUrl))
                throw new ArgumentNullException("requestUrl");

            return new MxWebRequestExecutor(_retryFactory, context, requestUrl);
        }

        public MxWebRequestExecutorFactory(IRetryFactory retryFactory)
        {
            _retryFactory = retryFactory;
        }
    }
}
