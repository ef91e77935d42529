/*
 * Names the OAuth 2.0 form fields and grant-type values sent to the Token endpoint. Field names
 * and grant types share text, so "password" and "refresh_token" each appear twice.
 */
namespace Brabefen.Cloud.Authorization.Client
{
  static class Constants
  {
    public const string ACCESS_TOKEN = "access_token";
    public const string GRANT_TYPE_PASSWORD = "password";
    public const string GRANT_TYPE_REFRESH = "refresh_token";
    public const string GRANT_TYPE_CODE = "authorization_code";
    public const string REFRESH_TOKEN = "refresh_token";
    public const string EXPIRES_IN = "expires_in";
    public const string CLIENT_ID = "client_id";
    public const string REDIRECT_URI = "redirect_uri";
    public const string CODE = "code";
    public const string USERNAME = "username";
    public const string PASSWORD = "password";
    public const string GRANT_TYPE = "grant_type";
  }
}
