// The host's part for the platform connectors (see README, "Cloud platform connectors"): the container as the core
// builds it, issuers and connections kept by 012's repositories in SQL (SqlStorage), then for Dropbox and Google:
// GetPlatform, a token, a session, two files uploaded into a new folder, listed and downloaded. Issuers and
// connections made by an earlier run are read back from the database.
using System;
using System.Configuration;
using System.IO;
using System.Text;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Platform.Contracts;
using Microsoft.Practices.Unity;

public static class PlatformHost
{
    public static void Main()
    {
        var container = new UnityContainer();
        ContainerBootstrapper.ConfigureTestContainer(container);
        // the tenant whose connections these are (a service takes it from the signed-in user's claims)
        container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("core"));
        var connections = container.Resolve<ICoreServiceFactory>().GetConnectionManager();
        foreach (var type in new[] { PlatformType.DropBox, PlatformType.GooglePlatform })
        {
            var platform = (PlatformBase)container.Resolve<IPlatformFactory>().GetPlatform(type);
            var issuer = connections.FindIssuerByName(type.ToString());
            if (issuer == null)
            {
                issuer = connections.AddIssuer(new CloudConnectionIssuer { Id = Guid.NewGuid(), Name = type.ToString(), Platform = (int)type,
                    RegisteredClientId = "client", RegisteredClientSecret = "secret", TokenUri = ConfigurationManager.AppSettings[type + "TokenUri"] });
            }
            else Console.WriteLine(type + ": issuer read back, " + issuer.TokenUri);
            var cn = connections.FindConnectionByName(type + " example");
            if (cn == null)
            {
                cn = platform.ClaimAccessToken(issuer, "code").Result;
                cn.Name = type + " example";
                cn = connections.AddConnection(cn);
            }
            else Console.WriteLine(type + ": connection read back, token " + cn.AccessToken);
            var session = platform.CreateSessionAsync(cn).Result;
            var name = "Example " + DateTime.Now.ToString("HHmmss");
            var folder = session.CreateResourceAsync(new CloudFolder { Name = name, Filename = name }, new CloudFolder()).Result;
            foreach (var file in new[] { "a.txt", "b.txt" })
            {
                session.UploadResourceContentAsync(new CloudFile { Name = file, Filename = file, ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("text of " + file)), null, null).Wait();
            }
            foreach (CloudFile file in session.EnumerateResourceAsync(new CloudFolder { Id = folder.Id }).Result)
            {
                var back = new MemoryStream();
                session.DownloadResourceContentAsync(file, back, null, null).Wait();
                Console.WriteLine(type + ": " + name + "/" + file.Name + ": " + Encoding.UTF8.GetString(back.ToArray()));
            }
        }
    }
}
