/*
 * Implements IAppLocalSessionManager without any storage. StoreSession and RemoveSession do
 * nothing, FindSessionById returns null, and the refresh and ensure methods return null instead of
 * a task. CreateNewSession only builds a DefaultAppSession from its arguments and does not keep
 * it, so a session created here cannot later be found by its id.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using System;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Identity.Managers
{
    internal class DefaultAppSessionManager : IAppLocalSessionManager
    {
        public void StoreSession(ApplicationSession session)
        {
        }

        public void RemoveSession(Guid sessionId)
        {
        }

        public ApplicationSession FindSessionById(Guid sessionId)
        {
            return null;
        }

        public void EndInteractiveSession(Guid sessionId)
        {
           // Ending an interactive session delegates to RemoveSession, which keeps no state here.
           this.RemoveSession(sessionId);
        }

        public ApplicationSession CreateNewSession(Guid sessionId, string accessToken, string refreshToken, string appName, DateTime? expiry)
        {
            return new DefaultAppSession() { Id  = sessionId, AccessToken = accessToken, RefreshToken = refreshToken, AppName = appName, AccessTokenExpiry = expiry };
        }


        public Task<ApplicationSession> RefreshSessionAsync(Guid sessionId) 
        {
            return null;
        }

        public Task<ApplicationSession> EnsureSessionAsync(Guid sessionId)
        {
            return null;
        }

        public Task<ApplicationSession> EnsureSessionAsync(Guid sessionId, TimeSpan remainingTime)
        {
            return null;
        }
    }
}
