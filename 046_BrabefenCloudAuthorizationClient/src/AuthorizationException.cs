using System;

namespace Brabefen.Cloud.Authorization.Client
{
  /// <summary>
  /// A failed or impossible token request.
  /// </summary>
  public class AuthorizationException : Exception
  {
    public AuthorizationException(string message) : base(message) { }

    public AuthorizationException(string message, Exception innerException) : base(message, innerException) { }
  }
}
