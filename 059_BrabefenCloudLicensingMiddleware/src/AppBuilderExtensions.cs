namespace Brabefen.Cloud.Licensing.Middleware
{
    using Microsoft.Owin;
    using Owin;
    using System;

    /// <summary>
    /// Extension methods
    /// </summary>
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Extends Owin IAppBuilder to support inclusion of the Brabefen Application Permissions Middleware 
        /// </summary>
        /// <param name="app">The application to which the Middleware will be applied</param>
        /// <param name="options">The set of configuration options for the Application Permissions Middleware.</param>
        public static void UseBrabefenAppPermissions(this IAppBuilder app, BrabefenAppPermissionsOptions options)
        {
            if(options.DoAppPermissionsCheck && options.AppId == Guid.Empty)
            {
                throw new Exception("Invalid BrabefenAppPermissionsOptions configuration. If DoAppPermissionsCheck is true, AppId must be specified.");
            }

            app.Use<BrabefenAppPermissionsMiddleware<BrabefenAppPermissionsOptions>>(options);
        }
    }
}
