/*
 * Resolves a named trace logger from the request's core service factory. When the factory is
 * absent or the lookup throws, it writes the error to the console and returns a console logger
 * instead.
 */
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Owin;
using System;

namespace Brabefen.Cloud.Core.Identity.Utilities
{
	public class MiddlewareLoggerHelper
	{
		public static ITraceEventProvider GetLogger(IOwinContext context, string traceProvider)
		{
			try
			{
				ICoreServiceFactory factory = context.GetCoreServiceFactory();
				if (factory != null)
				{
					return factory.GetTraceManager()[traceProvider];
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(String.Format("Failed to get a TraceManager instance with error: {0}.", ex.Message));
			}

			return new ConsoleTraceEventProvider();
		}
	}
}
