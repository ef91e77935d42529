/*
 * Maps a file extension to a redaction command by lowercasing it and asking the shared Unity
 * container for an IRedaction registered under that name.
 */
using Brabefen.Cloud.Redaction.Contracts;
using Brabefen.Cloud.Redaction.Contracts.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Threading;
using Microsoft.Practices.Unity;
using System.ComponentModel;

namespace Brabefen.Cloud.Redaction.Unity
{
    public static class CommandResolver
    {
        public static IRedaction GetCommand(string extension, RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger, CancellationToken ct)
        {
            // Registrations are looked up by lowercase name, so "PDF" and "pdf" resolve the same
            // command.
            var fileType = extension.ToLowerInvariant();
            return Unity.Container.TryResolve<IRedaction>(fileType, redactionCommandOptions, logger, ct);
        }
    }
}
