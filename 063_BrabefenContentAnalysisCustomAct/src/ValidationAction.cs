/*
 * Windows Installer custom actions that check the setup dialog's properties in a Session and
 * report the outcome through session properties rather than the return value. Each validator runs
 * its checks in a fixed order and stops at the first failure. On failure it sets MSG to a message
 * and ISVALID to "0". It sets ISVALID to "1" only when every check passes, and it returns
 * ActionResult.Success on every path, so the dialog reads ISVALID to decide whether to continue.
 * TestDatabaseConnection first runs ValidateServiceInputs, then builds a SQL connection string
 * from the same properties and opens a connection. It records the result in CONNECTION_SUCCEEDED
 * and MSG. The other public actions pass the session on to the input-persistence and
 * certificate-binding objects.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public class ValidationAction
    {
        /// <summary>
        /// A machine-name property whose value is exactly this text counts as unfilled, the same as
        /// an empty value.
        /// </summary>
        private const string _machineName = "[[FQDN]]";
        /// <summary>
        /// Every service port the user enters is compared with this number, and a match is rejected
        /// with a message saying the port is reserved for the Admin Portal.
        /// </summary>
        private const int _caAdminPortNumber = 44330;

        [CustomAction]
        public static ActionResult ValidateAllComponentsInputs(Session sessionData)
        {
            // When this converts to true, the SQL admin user, admin password and SCM SQL password
            // are not required. The fields checked below are required in both modes.
            var isIntegratedSecurity = sessionData["SQL_INTEGRATED_AUTH"].ConvertToBoolean();

            if (!isIntegratedSecurity)
            {
                if (string.IsNullOrEmpty(sessionData["SQL_SERVER_ADMIN_USER"]) ||
                    string.IsNullOrEmpty(sessionData["SQL_SERVER_ADMIN_USER_PASS"]) ||
                    string.IsNullOrEmpty(sessionData["SCM_SQL_USER_PASSWORD"]))
                {
                    sessionData["MSG"] = "All fields are required";
                    sessionData["ISVALID"] = "0"; return ActionResult.Success;
                }
            }
            // Missing fields are checked before the path and port rules, so a form with several
            // problems always reports "All fields are required" first.
            if (string.IsNullOrEmpty(sessionData["SQL_SERVER_NAME"]) ||
                string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_PASSWORD"]) ||
                string.IsNullOrEmpty(sessionData["WORKING_STORAGE_PATH"]) ||
                string.IsNullOrEmpty(sessionData["PROTOCOL"]) ||
                string.IsNullOrEmpty(sessionData["PORTAL_MACHINE_NAME"]) ||
                sessionData["PORTAL_MACHINE_NAME"].Equals(_machineName) ||
                string.IsNullOrEmpty(sessionData["PORTAL_PORT_NUMBER"]) ||
                string.IsNullOrEmpty(sessionData["RESULT_SERVICE_MACHINE_NAME"]) ||
                sessionData["RESULT_SERVICE_MACHINE_NAME"].Equals(_machineName) ||
                string.IsNullOrEmpty(sessionData["RESULT_SERVICE_PORT_NUMBER"]) ||
                string.IsNullOrEmpty(sessionData["FILEUPLOAD_MACHINE_NAME"]) ||
                sessionData["FILEUPLOAD_MACHINE_NAME"].Equals(_machineName) ||
                string.IsNullOrEmpty(sessionData["FILEUPLOAD_PORT_NUMBER"])
                )
            {
                sessionData["MSG"] = "All fields are required";
                sessionData["ISVALID"] = "0"; return ActionResult.Success;
            }
            else if (!IsValidStoragePath(sessionData["WORKING_STORAGE_PATH"]))
            {
                sessionData["MSG"] = "Please provide valid working storage path. ";
                sessionData["ISVALID"] = "0"; return ActionResult.Success;
            }
            else
            {
                // Each port value is paired with its own message so that one loop can check all
                // three in order, and the first bad port decides the message. For example, portal
                // "8O80" fails as non-numeric before the result-service port is looked at.
                List<Tuple<string, string>> list = new List<Tuple<string, string>>();
                list.Add(new Tuple<string, string>(sessionData["PORTAL_PORT_NUMBER"], "Portal port number must be numeric"));
                list.Add(new Tuple<string, string>(sessionData["RESULT_SERVICE_PORT_NUMBER"], "Result Service port number must be numeric"));
                list.Add(new Tuple<string, string>(sessionData["FILEUPLOAD_PORT_NUMBER"], "File Upload port number must be numeric"));
                foreach (Tuple<string, string> item in list)
                {
                    if (!IsNumericData(item.Item1))
                    {
                        sessionData["MSG"] = item.Item2;
                        sessionData["ISVALID"] = "0"; return ActionResult.Success;
                    }
                    // This runs only after TryParse has accepted the text. For example, "44330" is
                    // rejected here and "44331" passes.
                    if (item.Item1.ConvertToInt32() == _caAdminPortNumber)
                    {
                        sessionData["MSG"] = $"Port number {_caAdminPortNumber} is reserved for Admin Portal, please use another port number.";
                        sessionData["ISVALID"] = "0"; return ActionResult.Success;
                    }
                }
                // string.Equals is ordinal and case-sensitive, so the thumbprint is required only
                // when PROTOCOL is exactly "https". A thumbprint equal to "---Select---" is
                // treated the same as an empty one.
                if (sessionData["PROTOCOL"].Equals("https") &&
                    (string.IsNullOrEmpty(sessionData["SSL_CERTIFICATE_THUMBPRINT"]) || sessionData["SSL_CERTIFICATE_THUMBPRINT"].Equals("---Select---")))
                {
                    sessionData["MSG"] = "SSL Certificate is required for https";
                    sessionData["ISVALID"] = "0"; return ActionResult.Success;
                }
                else if (string.IsNullOrEmpty(sessionData["SERVICE_ACCOUNT"]) && string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_USERNAME"]))
                {
                    // The username is demanded only when SERVICE_ACCOUNT and
                    // SCM_WINDOW_ACCOUNT_USERNAME are both empty. A non-empty SERVICE_ACCOUNT of
                    // any value lifts the requirement.
                    sessionData["MSG"] = "SCM Username is required.";
                    sessionData["ISVALID"] = "0"; return ActionResult.Success;
                }
                else
                {
                    // This is reached only after the required fields, the storage path, all three
                    // ports and the SSL and username rules have passed.
                    sessionData["ISVALID"] = "1"; return ActionResult.Success;
                }
            }
        }

        [CustomAction]
        public static ActionResult ValidateServiceInputs(Session sessionData)
        {
            // This reads SQL_INTEGRATED_AUTH_SERVICE, the same property RetrieveConnectionBuilder
            // uses. A validation run from TestDatabaseConnection therefore agrees with the
            // connection string it builds.
            var isIntegratedSecurity = sessionData["SQL_INTEGRATED_AUTH_SERVICE"].ConvertToBoolean();
            // The server name and the Windows account password are required in both authentication
            // modes. The SQL password is required only for SQL authentication.
            if (string.IsNullOrEmpty(sessionData["SQL_SERVER_NAME"]) || string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_PASSWORD"]))
            {
                sessionData["MSG"] = "All fields are required";
                sessionData["ISVALID"] = "0"; return ActionResult.Success;
            }
            else
            {
                if (!isIntegratedSecurity)
                {
                    if (string.IsNullOrEmpty(sessionData["SCM_SQL_USER_PASSWORD"]))
                    {
                        sessionData["MSG"] = "All fields are required";
                        sessionData["ISVALID"] = "0"; return ActionResult.Success;
                    }
                }
                // Unlike ValidateAllComponentsInputs, the service-account property is converted to
                // a boolean here instead of being tested for emptiness.
                if (sessionData["SERVICE_ACCOUNT_SERVICE"].ConvertToBoolean() == false && string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_USERNAME"]))
                {
                    sessionData["MSG"] = "SCM Username is required.";
                    sessionData["ISVALID"] = "0"; return ActionResult.Success;
                }
                else
                {
                    sessionData["ISVALID"] = "1"; return ActionResult.Success;
                }
            }

        }

        [CustomAction]
        public static ActionResult ValidateOtherServiceInputs(Session sessionData)
        {
            // These four flags decide which checks below run. With neither the redaction nor the
            // hierarchical storage install flag true, validation ends after the shared credential,
            // username and SSL checks.
            var isIntegratedSecurityHss = sessionData["SQL_INTEGRATED_AUTH_REDACTION_HSS"].ConvertToBoolean();
            var isRedactionInstalled = sessionData["INSTALL_REDACTION_SERVICE"].ConvertToBoolean();
            var isHssInstalled = sessionData["INSTALL_HIERARCHICAL_STORAGE_SERVICE"].ConvertToBoolean();
            var isClouldAccount = sessionData["SERVICE_ACCOUNT_REDACTION_HSS"].ConvertToBoolean();

            // The SCM SQL password is required only when SQL_INTEGRATED_AUTH_REDACTION_HSS is
            // false.
            if (string.IsNullOrEmpty(sessionData["SQL_SERVER_NAME"]) ||
                string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_PASSWORD"]) ||
                (!isIntegratedSecurityHss && string.IsNullOrEmpty(sessionData["SCM_SQL_USER_PASSWORD"]))
            )
            {
                sessionData["MSG"] = "All fields are required";
                sessionData["ISVALID"] = "0"; return ActionResult.Success;
            }
            else if (!isClouldAccount && string.IsNullOrEmpty(sessionData["SCM_WINDOW_ACCOUNT_USERNAME"]))
            {
                sessionData["MSG"] = "SCM Username is required";
                sessionData["ISVALID"] = "0"; return ActionResult.Success;
            }
            else
            {
                // SQL admin credentials are required only when hierarchical storage is being
                // installed with SQL authentication. Redaction alone never asks for them.
                if (!isIntegratedSecurityHss && isHssInstalled)
                {
                    if (string.IsNullOrEmpty(sessionData["SQL_SERVER_ADMIN_USER"]) || string.IsNullOrEmpty(sessionData["SQL_SERVER_ADMIN_USER_PASS"]))
                    {
                        sessionData["MSG"] = "All fields are required";
                        sessionData["ISVALID"] = "0"; return ActionResult.Success;
                    }
                }
                // The protocol comes from PROTOCOL_REDACTION_HSS, but the thumbprint property is
                // the same one ValidateAllComponentsInputs checks.
                if (sessionData["PROTOCOL_REDACTION_HSS"].Equals("https") &&
                    (string.IsNullOrEmpty(sessionData["SSL_CERTIFICATE_THUMBPRINT"]) || sessionData["SSL_CERTIFICATE_THUMBPRINT"].Equals("---Select---")))
                {
                    sessionData["MSG"] = "SSL Certificate is required for https";
                    sessionData["ISVALID"] = "0"; return ActionResult.Success;
                }
                else
                {
                    if (isHssInstalled)
                    {
                        // HSS_STORAGE_LOCATION_PATH is not in this emptiness check. An empty path
                        // falls through to IsValidStoragePath and gets the storage-path message
                        // instead.
                        if ((!isIntegratedSecurityHss && string.IsNullOrEmpty(sessionData["SQL_SERVER_ADMIN_USER"]))
                        || string.IsNullOrEmpty(sessionData["HSS_SERVICE_MACHINE_NAME"])
                        || sessionData["HSS_SERVICE_MACHINE_NAME"].Equals(_machineName)
                        || string.IsNullOrEmpty(sessionData["HSS_SERVICE_PORT_NUMBER"])
                        )
                        {
                            sessionData["MSG"] = "All fields are required";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                        else if (!IsValidStoragePath(sessionData["HSS_STORAGE_LOCATION_PATH"]))
                        {
                            sessionData["MSG"] = "Please provide valid Hierarchical Storage path.";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                        else if (!IsNumericData(sessionData["HSS_SERVICE_PORT_NUMBER"]))
                        {
                            sessionData["MSG"] = "Hierarchical Storage service port number must be numeric";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                        else if (sessionData["HSS_SERVICE_PORT_NUMBER"].ConvertToInt32() == _caAdminPortNumber)
                        {
                            sessionData["MSG"] = $"Port number {_caAdminPortNumber} is reserved for Admin Portal, please use another port number.";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }

                    }
                    // Redaction checks run only after the hierarchical storage block has passed or
                    // been skipped. They cover just the machine name and the port, using the same
                    // numeric and reserved-port rules.
                    if (isRedactionInstalled)
                    {
                        if (string.IsNullOrEmpty(sessionData["REDACTION_SERVICE_MACHINE_NAME"])
                        || sessionData["REDACTION_SERVICE_MACHINE_NAME"].Equals(_machineName)
                        || string.IsNullOrEmpty(sessionData["REDACTION_SERVICE_PORT_NUMBER"])
                        )
                        {
                            sessionData["MSG"] = "All fields are required";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                        else if (!IsNumericData(sessionData["REDACTION_SERVICE_PORT_NUMBER"]))
                        {
                            sessionData["MSG"] = "Redaction service port number must be numeric";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                        else if (sessionData["REDACTION_SERVICE_PORT_NUMBER"].ConvertToInt32() == _caAdminPortNumber)
                        {
                            sessionData["MSG"] = $"Port number {_caAdminPortNumber} is reserved for Admin Portal, please use another port number.";
                            sessionData["ISVALID"] = "0"; return ActionResult.Success;
                        }
                    }
                    // Reaching this line means every block enabled by the install flags passed.
                    sessionData["ISVALID"] = "1"; return ActionResult.Success;
                }
            }
        }

        [CustomAction]
        public static ActionResult TestDatabaseConnection(Session sessionData)
        {
            try
            {
                // The validator's return value is ignored, and its result is read back from
                // ISVALID. On "0", MSG already holds the validator's message, and
                // CONNECTION_SUCCEEDED keeps whatever value it had before.
                ValidateServiceInputs(sessionData);
                if (sessionData["ISVALID"] == "0") { return ActionResult.Success; }

                var sqlConnectionStringBuilder = RetrieveConnectionBuilder(sessionData);

                // CheckConnection wraps the same connection in its own using, so it is disposed
                // there and again when this block ends.
                using (var sqlConnection = new SqlConnection(sqlConnectionStringBuilder.ConnectionString))
                {
                    // When CheckConnection catches a SqlException, it writes the exception text to
                    // MSG. The else branch below then replaces that text with "Test connection
                    // failed".
                    if (CheckConnection(sqlConnection, sessionData))
                    {
                        sessionData["CONNECTION_SUCCEEDED"] = "1";
                        sessionData["MSG"] = "Test connection succeeded";
                    }
                    else
                    {
                        sessionData["CONNECTION_SUCCEEDED"] = "0";
                        sessionData["MSG"] = "Test connection failed";
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from building the connection string, and exceptions from CheckConnection
                // other than SqlException, arrive here. MSG is set and the exception is rethrown,
                // so the custom action fails instead of returning Success.
                sessionData["MSG"] = $"TestConnection: exception: {e.Message}";
                throw;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ReadUserInputs(Session sessionData)
        {
            // The app-data folder is ensured before the inputs object reads, and WriteUserInputs
            // does the same before writing. The action returns whatever ReadInputs returns.
            Utility.EnsureAppDataFolder();
            IInstallerInputsAction iInstallerInputsAction = new InstallerInputsAction();
            return iInstallerInputsAction.ReadInputs(sessionData);
        }

        [CustomAction]
        public static ActionResult WriteUserInputs(Session sessionData)
        {
            Utility.EnsureAppDataFolder();
            IInstallerInputsAction iInstallerInputsAction = new InstallerInputsAction();
            return iInstallerInputsAction.WriteInputs(sessionData);
        }

        [CustomAction]
        public static ActionResult BindCertificates(Session sessionData)
        {
            // Certificate binding is delegated entirely, and its ActionResult is passed back
            // unchanged.
            ICertificateService iCommonServices = new CertificateService();
            return iCommonServices.BindStoreCertificates(sessionData);
        }

        /// <summary>
        /// int.TryParse with its default style accepts a leading sign and surrounding whitespace,
        /// so "-1" and " 80 " count as numeric. Text beyond the Int32 range, such as "99999999999",
        /// fails. No port range is checked.
        /// </summary>
        private static bool IsNumericData(string val)
        {
            int intVal;
            return int.TryParse(val, out intVal);
        }

        /// <summary>
        /// Only two things are checked: the path is rooted, and GetFullPath can resolve it.
        /// Existence is not checked. For example, "D:\Storage" and "\Storage" pass, while "Storage"
        /// and "" fail because they are not rooted. Any exception from either call, such as one
        /// caused by invalid path characters, is caught and returns false.
        /// </summary>
        private static bool IsValidStoragePath(string systemPath)
        {
            try
            {

                bool isValidPath = Path.IsPathRooted(systemPath);
                if (!isValidPath)
                {
                    return false;
                }
                string fullPath = Path.GetFullPath(systemPath);
                if (string.IsNullOrEmpty(fullPath))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null connection gives false. Otherwise the connection is opened, its state is
        /// recorded, and it is closed. A SqlException writes its message to MSG and returns false.
        /// Other exceptions propagate to TestDatabaseConnection.
        /// </summary>
        private static bool CheckConnection(SqlConnection connection, Session session)
        {
            try
            {
                if (connection == null) return false;

                using (connection)
                {
                    connection.Open();
                    bool stateOpen = connection.State == System.Data.ConnectionState.Open;
                    connection.Close();

                    return stateOpen;
                }
            }
            catch (SqlException e)
            {
                session["MSG"] = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Both branches use the same server, database and a 15-second connect timeout. They differ
        /// only in whether a SQL user name and password or Windows integrated security is used.
        /// </summary>
        private static SqlConnectionStringBuilder RetrieveConnectionBuilder(Session sessionData)
        {
            var isIntegratedSecurity = sessionData["SQL_INTEGRATED_AUTH_SERVICE"].ConvertToBoolean();
            if (!isIntegratedSecurity)
            {
                // The user name comes from SCM_SQL_USER_NAME and the password from
                // SCM_SQL_USER_PASSWORD. Only the password is checked by ValidateServiceInputs.
                return new SqlConnectionStringBuilder
                {
                    DataSource = sessionData["SQL_SERVER_NAME"],
                    InitialCatalog = sessionData["SCM_SQL_DATABASE_NAME"],
                    ConnectTimeout = 15,
                    UserID = sessionData["SCM_SQL_USER_NAME"],
                    Password = sessionData["SCM_SQL_USER_PASSWORD"]
                };
            }
            else
            {
                return new SqlConnectionStringBuilder
                {
                    DataSource = sessionData["SQL_SERVER_NAME"],
                    InitialCatalog = sessionData["SCM_SQL_DATABASE_NAME"],
                    ConnectTimeout = 15,
                    IntegratedSecurity = true
                };
            }
        }

    }
}
