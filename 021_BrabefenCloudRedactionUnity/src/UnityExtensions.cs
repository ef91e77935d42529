/*
 * Adds a container extension that resolves a named registration, passing constructor arguments
 * supplied at call time, and returns null instead of throwing when nothing is registered or
 * resolution fails.
 */
using Brabefen.Cloud.Redaction.Contracts;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity;
using System;
using System.Threading;

namespace Brabefen.Cloud.Redaction.Unity
{
    public static class UnityExtensions
    {
        public static T TryResolve<T>(this IUnityContainer container, string extension, RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger, CancellationToken ct) where T : class
        {
            try
            {
                // The registration check uses the shared container rather than the one passed in,
                // and the overrides apply by parameter name, so only parameters named fileType,
                // redactionCommandOptions, logger and ct receive these values.
                return Brabefen.Cloud.Redaction.Unity.Unity.Container.IsRegistered<T>(extension) ?
                    container.Resolve<T>(extension, new ParameterOverrides
                    {
                        { "fileType", extension },
                        { "redactionCommandOptions", redactionCommandOptions },
                        { "logger", logger },
                        { "ct", ct }
                    })
                    : null;
            }
            catch (Exception ex)
            {
                // Any failure is wrapped with the extension in its message and logged, so callers
                // get the same null as for an unregistered name.
                var exception = new Exception($"Redaction : could not resolve file type {extension}", ex);
                logger.TraceError(exception);
                return null;
            }
        }
    }
}
