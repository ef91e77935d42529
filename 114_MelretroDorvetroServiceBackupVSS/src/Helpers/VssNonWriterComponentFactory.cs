/*
 * Builds VssNonWriterComponent descriptions for five fixed data sets that are identified by name
 * rather than by a VSS writer. The name is matched exactly against a prefix plus the server name.
 * Every builder sets the name, description, category and display name. For the local machine, most
 * builders add each existing directory as a '*' entry. For a remote server, every builder records
 * a dependency on that server and sets ServerName, listing no files. Names that match none of the
 * patterns raise PBException.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Helpers
{
    internal static class VssNonWriterComponentFactory
    {
        /// <summary>
        /// Matching is exact and case-sensitive. For server "SP01", only
        /// "Global_Assembly_Cache_SP01" builds the GAC component; "global_assembly_cache_SP01", or
        /// the same prefix with another server's name, falls through to the exception.
        /// </summary>
        internal static VssNonWriterComponent BuildNonWriterComponent(string componentName, string serverName)
        {
            // These prefixes must stay identical to the names the builders give their components.
            // Otherwise a requested name would produce a component with a different name.
            if (componentName.Equals(String.Format("SharePoint_Root_{0}", serverName)))
            {
                return BuildSharePointRootComponent(serverName);
            }

            if (componentName.Equals(String.Format("Global_Assembly_Cache_{0}", serverName)))
            {
                return BuildGacComponent(serverName);
            }

            if (componentName.Equals(String.Format("NET_Framework_Configuration_{0}", serverName)))
            {
                return BuildNetFrameworkConfigComponent(serverName);
            }

            if (componentName.Equals(String.Format("Web_Application_Roots_{0}", serverName)))
            {
                return BuildWebApplicationRootsComponent(serverName);
            }

            if (componentName.Equals(String.Format("Certificate_Store_{0}", serverName)))
            {
                return BuildCertificateStoreComponent(serverName);
            }

            // Reached for any name none of the five patterns match.
            throw new Melretro.Dorvetro.Shared.PBException(String.Format("Cannot build non-writer component for component name {0}", componentName));
        }

        private static VssNonWriterComponent BuildSharePointRootComponent(string serverName)
        {
            var nonWriterComponent = new VssNonWriterComponent(String.Format("SharePoint_Root_{0}", serverName),
                "Filesystem directory structure containing the local SharePoint root files",
                false, false);
            nonWriterComponent.Category = VssComponentCategory.SharepointSetting;
            nonWriterComponent.DisplayName = "SharePoint Hive";

            // Directories are probed only when the server is this machine; a remote server gets a
            // dependency instead.
            if (Melretro.Dorvetro.Service.Backup.BackupServer.Instance.IsLocalMachine(serverName))
            {
                String sharePointRootDirectory = null;
                // Registry keys are tried in the order 14.0, 15.0, 16.0, and the first Location
                // value found wins. A machine with both 15.0 and 16.0 keys uses the 15.0 location.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\"))
                {
                    if (key != null)
                    {
                        sharePointRootDirectory = (String) key.GetValue("Location");
                    }
                }
                // Null here means the previous key was missing or had no Location value.
                if (sharePointRootDirectory == null)
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\"))
                    {
                        if (key != null)
                        {
                            sharePointRootDirectory = (String) key.GetValue("Location");
                        }
                    }
                }
                if (sharePointRootDirectory == null)
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\16.0\"))
                    {
                        if (key != null)
                        {
                            sharePointRootDirectory = (String) key.GetValue("Location");
                        }
                    }
                }

                // Also rejects an empty Location. A local SharePoint root with no registry
                // location is an error, not an empty component.
                if (String.IsNullOrEmpty(sharePointRootDirectory))
                {
                    throw new PBException(String.Format("Registry key for SharePoint root directory location not found!"));
                }

                // A Location that doesn't exist on disk leaves Files empty rather than failing.
                if (System.IO.Directory.Exists(sharePointRootDirectory))
                {
                    nonWriterComponent.Files.Add(new FileDescription(sharePointRootDirectory, "*", true));
                }
            }
            else
            {
                // For a remote server, the dependency names that server and this component, and
                // Files stays empty.
                var dependency = new VssNonWriterComponentDependency(serverName, nonWriterComponent.Name);
                nonWriterComponent.Dependencies.Add(dependency);
                nonWriterComponent.ServerName = serverName;
            }

            return nonWriterComponent;
        }

        private static VssNonWriterComponent BuildGacComponent(string serverName)
        {
            var nonWriterComponent = new VssNonWriterComponent(String.Format("Global_Assembly_Cache_{0}", serverName),
                "Filesystem directory structure containing the local .NET Global Assembly Cache",
                false, false);
            nonWriterComponent.Category = VssComponentCategory.DataStore;
            nonWriterComponent.DisplayName = "Global Assembly Cache";

            if (Melretro.Dorvetro.Service.Backup.BackupServer.Instance.IsLocalMachine(serverName))
            {
                // The GAC directories sit under %windir%\assembly. Each of the four subfolders is
                // added only if present, so a machine with only GAC_32 and GAC_MSIL gets two
                // entries, in the order GAC_32 then GAC_MSIL.
                String gacDirectory = String.Format(@"{0}\{1}", Environment.GetEnvironmentVariable("windir"), "assembly");
                String tempPath = Path.Combine(gacDirectory, "GAC");
                if (System.IO.Directory.Exists(tempPath))
                {
                    nonWriterComponent.Files.Add(new FileDescription(tempPath, "*", true));
                }
                tempPath = Path.Combine(gacDirectory, "GAC_32");
                if (System.IO.Directory.Exists(tempPath))
                {
                    nonWriterComponent.Files.Add(new FileDescription(tempPath, "*", true));
                }
                tempPath = Path.Combine(gacDirectory, "GAC_64");
                if (System.IO.Directory.Exists(tempPath))
                {
                    nonWriterComponent.Files.Add(new FileDescription(tempPath, "*", true));
                }
                tempPath = Path.Combine(gacDirectory, "GAC_MSIL");
                if (System.IO.Directory.Exists(tempPath))
                {
                    nonWriterComponent.Files.Add(new FileDescription(tempPath, "*", true));
                }
            }
            else
            {
                var dependency = new VssNonWriterComponentDependency(serverName, nonWriterComponent.Name);
                nonWriterComponent.Dependencies.Add(dependency);
                nonWriterComponent.ServerName = serverName;
            }

            return nonWriterComponent;
        }

        private static VssNonWriterComponent BuildNetFrameworkConfigComponent(string serverName)
        {
            var nonWriterComponent = new VssNonWriterComponent(String.Format("NET_Framework_Configuration_{0}", serverName),
                "Filesystem directory structure containing the local .NET Framework configuration",
                false, false);
            nonWriterComponent.Category = VssComponentCategory.AppParamSetting;
            nonWriterComponent.DisplayName = ".NET Framework Configuration";

            if (Melretro.Dorvetro.Service.Backup.BackupServer.Instance.IsLocalMachine(serverName))
            {
                // An unset or empty windir skips all probing and leaves Files empty.
                var windowsDirectory = Environment.GetEnvironmentVariable("windir");
                if (!String.IsNullOrEmpty(windowsDirectory))
                {
                    // Six fixed folders are probed: Framework and Framework64 for v2.0.50727, v3.5
                    // and v4.0.30319. Each is added only if it exists, so a machine with only the
                    // two v4.0.30319 folders yields two entries.
                    var frameworkV20Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework\v2.0.50727");
                    var framework64V20Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework64\v2.0.50727");
                    var frameworkV35Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework\v3.5");
                    var framework64V35Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework64\v3.5");
                    var frameworkV40Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework\v4.0.30319");
                    var framework64V40Directory = Path.Combine(windowsDirectory, @"Microsoft.NET\Framework64\v4.0.30319");
                    if (System.IO.Directory.Exists(frameworkV20Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(frameworkV20Directory, "*", true));
                    }
                    if (System.IO.Directory.Exists(framework64V20Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(framework64V20Directory, "*", true));
                    }
                    if (System.IO.Directory.Exists(frameworkV35Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(frameworkV35Directory, "*", true));
                    }
                    if (System.IO.Directory.Exists(framework64V35Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(framework64V35Directory, "*", true));
                    }
                    if (System.IO.Directory.Exists(frameworkV40Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(frameworkV40Directory, "*", true));
                    }
                    if (System.IO.Directory.Exists(framework64V40Directory))
                    {
                        nonWriterComponent.Files.Add(new FileDescription(framework64V40Directory, "*", true));
                    }
                }
            }
            else
            {
                var dependency = new VssNonWriterComponentDependency(serverName, nonWriterComponent.Name);
                nonWriterComponent.Dependencies.Add(dependency);
                nonWriterComponent.ServerName = serverName;
            }
            return nonWriterComponent;
        }

        private static VssNonWriterComponent BuildWebApplicationRootsComponent(string serverName)
        {
            // The path roots are fetched before the local-machine check, so this provider call
            // also runs for a remote server, whose roots are then not used.
            var webApplicationPathRoots = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.QueryOm).GetSPWebApplicationPathRoots();

            var nonWriterComponent = new VssNonWriterComponent(String.Format("Web_Application_Roots_{0}", serverName),
                "Filesystem directory structure containing the SharePoint web application files",
                false, false);
            nonWriterComponent.Category = VssComponentCategory.WebApplicationSetting;
            nonWriterComponent.DisplayName = "SharePoint Web Application Roots";

            if (Melretro.Dorvetro.Service.Backup.BackupServer.Instance.IsLocalMachine(serverName))
            {
                foreach (string webApplicationPathRoot in webApplicationPathRoots)
                {
                    // Any exception from checking or adding one root is swallowed, so one bad path
                    // doesn't stop the remaining roots from being added.
                    try
                    {
                        if (System.IO.Directory.Exists(webApplicationPathRoot))
                        {
                            nonWriterComponent.Files.Add(new FileDescription(webApplicationPathRoot, "*", true));
                        }
                    }
                    catch
                    {
                        // no-op
                    }
                }
            }
            else
            {
                var dependency = new VssNonWriterComponentDependency(serverName, nonWriterComponent.Name);
                nonWriterComponent.Dependencies.Add(dependency);

                nonWriterComponent.ServerName = serverName;
            }

            return nonWriterComponent;
        }

        private static VssNonWriterComponent BuildCertificateStoreComponent(string serverName)
        {
            var nonWriterComponent = new VssNonWriterComponent(String.Format("Certificate_Store_{0}", serverName),
                "Certificates contained in the local system root certificate store",
                false, false);
            nonWriterComponent.Category = VssComponentCategory.SecuritySetting;
            nonWriterComponent.DisplayName = "Certificate Store";

            // Only the remote case changes anything here. On the local machine the certificate
            // store component is returned with no file entries and no dependency.
            if (!Melretro.Dorvetro.Service.Backup.BackupServer.Instance.IsLocalMachine(serverName))
            {
                var dependency = new VssNonWriterComponentDependency(serverName, nonWriterComponent.Name);
                nonWriterComponent.Dependencies.Add(dependency);

                nonWriterComponent.ServerName = serverName;
            }

            return nonWriterComponent;
        }
    }

}
