/*
 * Saves and restores dialog input by moving values between Windows Installer session properties
 * and the InstallerDto that XmlHelper loads and writes. A flag property chooses the section:
 * FROM_DATABASE_AND_PORTAL, FROM_ANALYSIS_SERVICE and FROM_REDACTION_AND_HSS are checked in that
 * order, and the first one equal to "1" wins. Writing rebuilds that section from the current
 * properties and fills the shared CommonProperties only while it is still missing. Reading copies
 * a saved section back into properties. Without a saved section, it falls back to CommonProperties
 * under the section's own property names and may prefill machine names with the local FQDN.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using WindowsInstaller = Microsoft.Deployment.WindowsInstaller;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public class InstallerInputsAction : IInstallerInputsAction
    {
        /// <summary>
        /// Writes the installer inputs.
        /// </summary>
        /// <param name="session"></param>
        [WindowsInstaller.CustomAction]
        public WindowsInstaller.ActionResult WriteInputs(WindowsInstaller.Session session)
        {
            // Any failure is logged and swallowed, so the installation continues with Success, and
            // the saved file stays unchanged if the failure came before WriteXml.
            try
            {
                InstallerDto installerDto = XmlHelper.GetInstallerDto();

                // Only one section is handled per call; when several flags are "1", the earliest
                // branch wins.
                if (session["FROM_DATABASE_AND_PORTAL"].ConvertToString() == "1")
                {
                    WriteScmComponentsFields(session, installerDto);
                }
                else if (session["FROM_ANALYSIS_SERVICE"].ConvertToString() == "1")
                {
                    WriteAnalysisServiceFields(session, installerDto);
                }
                else if (session["FROM_REDACTION_AND_HSS"].ConvertToString() == "1")
                {
                    WriteRedactionHssFields(session, installerDto);
                }
                // This runs even when no flag matched, and then it writes back the loaded object
                // as it is.
                XmlHelper.WriteXml(installerDto);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("An error occurred while writing the user inputs: {0}", ex.Message));
            }
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Reads the installer file inputs.
        /// </summary>
        /// <param name="session"></param>
        [WindowsInstaller.CustomAction]
        public WindowsInstaller.ActionResult ReadInputs(WindowsInstaller.Session session)
        {
            // Reading never writes the file; a failure is logged, the action still succeeds, and
            // any properties set before the failure keep their new values.
            try
            {
                InstallerDto installerDto = XmlHelper.GetInstallerDto();

                if (session["FROM_DATABASE_AND_PORTAL"].ConvertToString() == "1")
                {
                    ReadScmComponentsFields(session, installerDto);
                }
                else if (session["FROM_ANALYSIS_SERVICE"].ConvertToString() == "1")
                {
                    ReadAnalysisServiceFileds(session, installerDto);
                }
                else if (session["FROM_REDACTION_AND_HSS"].ConvertToString() == "1")
                {
                    ReadRedactionHssFields(session, installerDto);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("An error occurred while reading user inputs: {0}", ex.Message));
            }
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Reads the scm components fields.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void ReadScmComponentsFields(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            // A saved section takes priority over the shared values. Yes/no flags are normalized,
            // so only text that bool.TryParse accepts as true becomes "true"; anything else, such
            // as "1" or "yes", becomes empty, which leaves the property unset for Windows
            // Installer.
            if (installerDto != null && installerDto.ScmComponents != null)
            {
                session["SQL_SERVER_NAME"] = installerDto.ScmComponents.SqlServerName;
                session["SQL_INTEGRATED_AUTH"] = (installerDto.ScmComponents.IsSqlIntegratedAuthentication.ConvertToBoolean()) ? "true" : string.Empty;
                session["SQL_SERVER_ADMIN_USER"] = installerDto.ScmComponents.SqlAdministrativeUsername;
                session["SERVICE_ACCOUNT"] = (installerDto.ScmComponents.IsServiceAccount.ConvertToBoolean()) ? "true" : string.Empty;
                session["SCM_WINDOW_ACCOUNT_USERNAME"] = installerDto.ScmComponents.ScmUsername;
                session["WORKING_STORAGE_PATH"] = installerDto.ScmComponents.WorkingStoragePath;
                session["PROTOCOL"] = installerDto.ScmComponents.Protocol;
                session["PORTAL_MACHINE_NAME"] = installerDto.ScmComponents.PortalFqdn;
                session["PORTAL_PORT_NUMBER"] = installerDto.ScmComponents.PortalPortNumber;
                session["RESULT_SERVICE_MACHINE_NAME"] = installerDto.ScmComponents.ResultServiceFqdn;
                session["RESULT_SERVICE_PORT_NUMBER"] = installerDto.ScmComponents.ResultServicePortNumber;
                session["FILEUPLOAD_MACHINE_NAME"] = installerDto.ScmComponents.FileSubmitServiceFqdn;
                session["FILEUPLOAD_PORT_NUMBER"] = installerDto.ScmComponents.FileSubmitServicePortNumber;
                // The thumbprint comes back empty when the section was saved with the protocol
                // "http".
                session["SSL_CERTIFICATE_THUMBPRINT"] = installerDto.ScmComponents.SSLCertificateThumbprint;

            }
            else
            {
                // No saved section yet: the values another section stored in CommonProperties are
                // reused under this dialog's own authentication, service-account and protocol
                // property names. Then all three machine names are prefilled with this computer's
                // FQDN.
                ReadCommomProperties(installerDto, session, "SQL_INTEGRATED_AUTH", "SERVICE_ACCOUNT", "PROTOCOL");
                SetMachineName(session, "PORTAL_MACHINE_NAME", "RESULT_SERVICE_MACHINE_NAME", "FILEUPLOAD_MACHINE_NAME");
            }
        }


        /// <summary>
        /// Reads the analysis service fileds.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void ReadAnalysisServiceFileds(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            // The analysis section holds only four values: no protocol, thumbprint, admin user or
            // machine names.
            if (installerDto != null && installerDto.AnalysisService != null)
            {
                session["SQL_SERVER_NAME"] = installerDto.AnalysisService.SqlServerName;
                session["SCM_WINDOW_ACCOUNT_USERNAME"] = installerDto.AnalysisService.ScmUsername;
                session["SQL_INTEGRATED_AUTH_SERVICE"] = (installerDto.AnalysisService.IsSqlIntegratedAuthentication.ConvertToBoolean()) ? "true" : string.Empty;
                session["SERVICE_ACCOUNT_SERVICE"] = (installerDto.AnalysisService.IsServiceAccount.ConvertToBoolean()) ? "true" : string.Empty;
            }
            else
            {
                // The empty protocol name tells ReadCommomProperties to skip the protocol, and
                // this path prefills no machine names.
                ReadCommomProperties(installerDto, session, "SQL_INTEGRATED_AUTH_SERVICE", "SERVICE_ACCOUNT_SERVICE", string.Empty);
            }
        }

        /// <summary>
        /// Reads the redaction Hss fields.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void ReadRedactionHssFields(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            if (installerDto != null && installerDto.RedactionHSS != null)
            {
                session["SQL_SERVER_NAME"] = installerDto.RedactionHSS.SqlServerName;
                session["SQL_INTEGRATED_AUTH_REDACTION_HSS"] = (installerDto.RedactionHSS.IsSqlIntegratedAuthentication.ConvertToBoolean()) ? "true" : string.Empty;
                session["SERVICE_ACCOUNT_REDACTION_HSS"] = (installerDto.RedactionHSS.IsServiceAccount.ConvertToBoolean()) ? "true" : string.Empty;
                session["SCM_WINDOW_ACCOUNT_USERNAME"] = installerDto.RedactionHSS.ScmUsername;
                session["PROTOCOL_REDACTION_HSS"] = installerDto.RedactionHSS.Protocol;
                session["SQL_SERVER_ADMIN_USER"] = installerDto.RedactionHSS.SqlAdministrativeUsername;
                session["SSL_CERTIFICATE_THUMBPRINT"] = installerDto.RedactionHSS.SSLCertificateThumbprint;
                session["INSTALL_HIERARCHICAL_STORAGE_SERVICE"] = (installerDto.RedactionHSS.IsHierarchicalStorageServiceInstalled.ConvertToBoolean()) ? "true" : string.Empty;
                session["HSS_STORAGE_LOCATION_PATH"] = installerDto.RedactionHSS.HierarchicalStoragePath;
                session["HSS_SERVICE_MACHINE_NAME"] = installerDto.RedactionHSS.HierarchicalStorageServiceFqdn;
                session["HSS_SERVICE_PORT_NUMBER"] = installerDto.RedactionHSS.HierarchicalStorageServicePortnumber;
                // Copied as stored, without the true/empty normalization that the hierarchical
                // storage flag gets above.
                session["INSTALL_REDACTION_SERVICE"] = installerDto.RedactionHSS.IsRedactionServiceInstalled;
                session["REDACTION_SERVICE_MACHINE_NAME"] = installerDto.RedactionHSS.RedactionServiceFqdn;
                session["REDACTION_SERVICE_PORT_NUMBER"] = installerDto.RedactionHSS.RedactionServicePortNumber;

            }
            else
            {
                ReadCommomProperties(installerDto, session, "SQL_INTEGRATED_AUTH_REDACTION_HSS", "SERVICE_ACCOUNT_REDACTION_HSS", "PROTOCOL_REDACTION_HSS");
                // Only the HSS and redaction machine names are prefilled; their port numbers keep
                // whatever value they already have.
                SetMachineName(session, "HSS_SERVICE_MACHINE_NAME", "REDACTION_SERVICE_MACHINE_NAME");
            }
        }

        /// <summary>
        /// Writes the scm components fields.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void WriteScmComponentsFields(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            // When the loaded object is null, nothing is stored, and the common-properties call
            // below does nothing either.
            if (installerDto != null)
            {
                installerDto.ScmComponents = new ScmComponentsDto();
                installerDto.ScmComponents = installerDto.ScmComponents ?? new ScmComponentsDto();
                // Each value passes through ConvertToString, so an unset property is saved as an
                // empty string.
                installerDto.ScmComponents.SqlServerName = session["SQL_SERVER_NAME"].ConvertToString();
                installerDto.ScmComponents.IsSqlIntegratedAuthentication = session["SQL_INTEGRATED_AUTH"].ConvertToString();
                installerDto.ScmComponents.SqlAdministrativeUsername = session["SQL_SERVER_ADMIN_USER"].ConvertToString();
                installerDto.ScmComponents.IsServiceAccount = session["SERVICE_ACCOUNT"].ConvertToString();
                installerDto.ScmComponents.ScmUsername = session["SCM_WINDOW_ACCOUNT_USERNAME"].ConvertToString();
                installerDto.ScmComponents.WorkingStoragePath = session["WORKING_STORAGE_PATH"].ConvertToString();
                installerDto.ScmComponents.Protocol = session["PROTOCOL"].ConvertToString();
                installerDto.ScmComponents.PortalFqdn = session["PORTAL_MACHINE_NAME"].ConvertToString();
                installerDto.ScmComponents.PortalPortNumber = session["PORTAL_PORT_NUMBER"].ConvertToString();
                installerDto.ScmComponents.ResultServiceFqdn = session["RESULT_SERVICE_MACHINE_NAME"].ConvertToString();
                installerDto.ScmComponents.ResultServicePortNumber = session["RESULT_SERVICE_PORT_NUMBER"].ConvertToString();
                installerDto.ScmComponents.FileSubmitServiceFqdn = session["FILEUPLOAD_MACHINE_NAME"].ConvertToString();
                installerDto.ScmComponents.FileSubmitServicePortNumber = session["FILEUPLOAD_PORT_NUMBER"].ConvertToString();
                // The comparison is case-sensitive: with the protocol exactly "http" the
                // thumbprint is saved empty, and with any other value, including "https" or
                // "HTTP", the chosen thumbprint is kept.
                installerDto.ScmComponents.SSLCertificateThumbprint = installerDto.ScmComponents.Protocol == "http" ? "" :  session["SSL_CERTIFICATE_THUMBPRINT"].ConvertToString();
            }
            // Passes this dialog's own flag and protocol values, so CommonProperties records them
            // under shared field names; this takes effect only if no earlier save created
            // CommonProperties.
            WriteCommomProperties(installerDto, session, session["SQL_INTEGRATED_AUTH"].ConvertToString(), session["SERVICE_ACCOUNT"].ConvertToString(), session["PROTOCOL"].ConvertToString());
        }

        /// <summary>
        /// Writes the analysis service fields.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void WriteAnalysisServiceFields(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            if (installerDto != null)
            {
                // The section is rebuilt from scratch on every save, so the values stored for it
                // earlier are replaced, not merged.
                installerDto.AnalysisService = new AnalysisServiceDto();
                installerDto.AnalysisService = installerDto.AnalysisService ?? new AnalysisServiceDto();
                installerDto.AnalysisService.SqlServerName = session["SQL_SERVER_NAME"].ConvertToString();
                installerDto.AnalysisService.ScmUsername = session["SCM_WINDOW_ACCOUNT_USERNAME"].ConvertToString();
                installerDto.AnalysisService.IsSqlIntegratedAuthentication = session["SQL_INTEGRATED_AUTH_SERVICE"].ConvertToString();
                installerDto.AnalysisService.IsServiceAccount = session["SERVICE_ACCOUNT_SERVICE"].ConvertToString();
            }
            // This dialog has no protocol property, so an empty protocol is recorded if the
            // analysis section is the first one saved.
            WriteCommomProperties(installerDto, session, session["SQL_INTEGRATED_AUTH_SERVICE"].ConvertToString(), session["SERVICE_ACCOUNT_SERVICE"].ConvertToString(), string.Empty);
        }

        /// <summary>
        /// Writes the redaction Hss fields.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="installerDto"></param>
        private void WriteRedactionHssFields(WindowsInstaller.Session session, InstallerDto installerDto)
        {
            if (installerDto != null)
            {
                // Any earlier redaction/HSS section is replaced outright, with no merging of old
                // values.
                installerDto.RedactionHSS = new RedactionHssDto();
                installerDto.RedactionHSS.SqlServerName = session["SQL_SERVER_NAME"].ConvertToString();
                installerDto.RedactionHSS.IsSqlIntegratedAuthentication = session["SQL_INTEGRATED_AUTH_REDACTION_HSS"].ConvertToString();
                installerDto.RedactionHSS.IsServiceAccount = session["SERVICE_ACCOUNT_REDACTION_HSS"].ConvertToString();
                installerDto.RedactionHSS.ScmUsername = session["SCM_WINDOW_ACCOUNT_USERNAME"].ConvertToString();
                installerDto.RedactionHSS.Protocol = session["PROTOCOL_REDACTION_HSS"].ConvertToString();
                installerDto.RedactionHSS.SqlAdministrativeUsername = session["SQL_SERVER_ADMIN_USER"].ConvertToString();
                // The same rule as for the components section applies: the thumbprint is dropped
                // only when the protocol is exactly "http".
                installerDto.RedactionHSS.SSLCertificateThumbprint = installerDto.RedactionHSS.Protocol == "http" ? "" : session["SSL_CERTIFICATE_THUMBPRINT"].ConvertToString();
                installerDto.RedactionHSS.IsHierarchicalStorageServiceInstalled = session["INSTALL_HIERARCHICAL_STORAGE_SERVICE"].ConvertToString();
                installerDto.RedactionHSS.HierarchicalStoragePath = session["HSS_STORAGE_LOCATION_PATH"].ConvertToString();
                installerDto.RedactionHSS.HierarchicalStorageServiceFqdn = session["HSS_SERVICE_MACHINE_NAME"].ConvertToString();
                installerDto.RedactionHSS.HierarchicalStorageServicePortnumber = session["HSS_SERVICE_PORT_NUMBER"].ConvertToString();
                installerDto.RedactionHSS.IsRedactionServiceInstalled = session["INSTALL_REDACTION_SERVICE"].ConvertToString();
                installerDto.RedactionHSS.RedactionServiceFqdn = session["REDACTION_SERVICE_MACHINE_NAME"].ConvertToString();
                installerDto.RedactionHSS.RedactionServicePortNumber = session["REDACTION_SERVICE_PORT_NUMBER"].ConvertToString();
            }
            // Records this dialog's flag and protocol properties as the shared defaults, if no
            // shared block exists yet.
            WriteCommomProperties(installerDto, session, session["SQL_INTEGRATED_AUTH_REDACTION_HSS"].ConvertToString(), session["SERVICE_ACCOUNT_REDACTION_HSS"].ConvertToString(), session["PROTOCOL_REDACTION_HSS"].ConvertToString());
        }

        /// <summary>
        /// Writes the commom properties.
        /// </summary>
        /// <param name="installerDto"></param>
        /// <param name="session"></param>
        /// <param name="integratedAuth"></param>
        /// <param name="serviceAccount"></param>
        /// <param name="protocol"></param>
        private void WriteCommomProperties(InstallerDto installerDto, WindowsInstaller.Session session, string integratedAuth, string serviceAccount, string protocol)
        {
            // Only the first section ever saved fills CommonProperties, and later saves leave it
            // alone. Example: saving the components dialog with "https" and then the analysis
            // dialog keeps "https" and the components' SQL server name in the shared block.
            if (installerDto != null && (installerDto.CommonProperties == null))
            {
                installerDto.CommonProperties = new CommonPropertiesDto();
                installerDto.CommonProperties.SqlServerName = session["SQL_SERVER_NAME"].ConvertToString();
                installerDto.CommonProperties.IsSqlIntegratedAuthentication = integratedAuth;
                installerDto.CommonProperties.IsServiceAccount = serviceAccount;
                installerDto.CommonProperties.ScmUsername = session["SCM_WINDOW_ACCOUNT_USERNAME"].ConvertToString();
                installerDto.CommonProperties.Protocol = protocol;
                installerDto.CommonProperties.SqlAdministrativeUsername = session["SQL_SERVER_ADMIN_USER"].ConvertToString();
                // The thumbprint is read straight from the property, so unlike the section fields
                // it is not cleared for "http".
                installerDto.CommonProperties.SSLCertificateThumbprint = session["SSL_CERTIFICATE_THUMBPRINT"].ConvertToString();
            }
        }

        /// <summary>
        /// Reads the commom properties.
        /// </summary>
        /// <param name="installerDto"></param>
        /// <param name="session"></param>
        /// <param name="integratedAuth"></param>
        /// <param name="serviceAccount"></param>
        /// <param name="protocol"></param>
        private void ReadCommomProperties(InstallerDto installerDto, WindowsInstaller.Session session, string integratedAuth, string serviceAccount, string protocol)
        {
            // When CommonProperties is missing, no property is set, and the dialog keeps its
            // defaults.
            if (installerDto != null && installerDto.CommonProperties != null)
            {
                session["SQL_SERVER_NAME"] = installerDto.CommonProperties.SqlServerName;
                // The flags are copied exactly as saved, without the true/empty normalization used
                // when a section exists.
                session[integratedAuth] = installerDto.CommonProperties.IsSqlIntegratedAuthentication;
                session[serviceAccount] = installerDto.CommonProperties.IsServiceAccount;
                session["SCM_WINDOW_ACCOUNT_USERNAME"] = installerDto.CommonProperties.ScmUsername;
                session["SQL_SERVER_ADMIN_USER"] = installerDto.CommonProperties.SqlAdministrativeUsername;
                session["SSL_CERTIFICATE_THUMBPRINT"] = installerDto.CommonProperties.SSLCertificateThumbprint;
                // Callers pass an empty name for dialogs that have no protocol property, and that
                // skips this assignment.
                if (!string.IsNullOrEmpty(protocol))
                {
                    session[protocol] = installerDto.CommonProperties.Protocol;
                }
            }
        }

        /// <summary>
        /// Gets the fully qualified domain name.
        /// </summary>
        private string GetMachineFQDN()
        {
            // Example: host "srv01" with domain "corp.example" gives the suffix ".corp.example",
            // which is appended to make "srv01.corp.example". A host that already ends with the
            // suffix, compared ignoring case, is left as it is. With no domain the suffix is only
            // ".", and the bare host name is used.
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();
            domainName = string.Format(".{0}", domainName);
            if (domainName != "." && !hostName.EndsWith(domainName, StringComparison.OrdinalIgnoreCase))
            {
                hostName += domainName;
            }
            // Lowercasing makes the result the same whatever case the system reports.
            return hostName.ToLower();
        }

        /// <summary>
        /// Sets the name of the machine.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="sessionProperties"></param>
        private void SetMachineName(WindowsInstaller.Session session, params string[] sessionProperties)
        {
            // The name is looked up once and assigned to every listed property, so they all
            // receive the same value.
            string machineName = GetMachineFQDN();
            foreach (string sessionProperty in sessionProperties)
            {
                session[sessionProperty] = machineName;
            }
        }
    }
}
