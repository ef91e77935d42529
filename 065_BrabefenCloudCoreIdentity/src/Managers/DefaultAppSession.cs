/*
 * Concrete ApplicationSession with no added members; DefaultAppSessionManager creates it.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using System.Security.Claims;
namespace Brabefen.Cloud.Core.Identity.Managers
{
    internal class DefaultAppSession : ApplicationSession
    {
    }
}
