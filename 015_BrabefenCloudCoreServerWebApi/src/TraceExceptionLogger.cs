/*
 * Sends each exception that Web API reports to its exception logger to the injected trace
 * provider, then passes the context on to the base logger.
 */
using System;
using System.Web.Http.ExceptionHandling;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.WebApi
{
	public class TraceExceptionLogger : ExceptionLogger
	{
		private readonly ITraceEventProvider _logger;

		public TraceExceptionLogger(ITraceEventProvider logger)
		{
		    Guard.ArgumentNotNull(logger, "logger");
			_logger = logger;
		}

		public override void Log(ExceptionLoggerContext context)
		{
			// With a null context or no exception, tracing is skipped but the base call still
			// runs.
			if (context != null && context.Exception != null)
			{
				_logger.TraceError(context.Exception);
			}
			base.Log(context);
		}
	}
}
