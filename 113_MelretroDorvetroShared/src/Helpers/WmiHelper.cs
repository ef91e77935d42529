using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.Dorvetro.Shared.Helpers
{
	/// <summary>
	/// This class is a set of wrapper to call the .NET method System.Management.ManagementClass
	/// such as creating a process, the definition of this method is as below:
	///		public significantValue Create
	///		(
	///			[In] string CommandLine, 
	///			[In] string CurrentDirectory, 
	///			[In] Win32_ProcessStartup ProcessStartup, 
	///			[Out] uint ProcessId
	///		); 
	///	
	/// Note that it calls the above method from a remote computer, We need to specify below options
	/// 
	///     0.) Uses the following: 
	///         - System.Management
	/// 
	///     1.) Ensure authentication level is set to pktPrivacy.  (default) 
	///             ManagementScope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
	///         
	///     2.) Ensure this user is part of the administrators group on target machine.
	/// 
	///     3.) Ensure impersonation level is set to "Impersonate".  
	///             ManagementScope.Options.Impersonation = ImpersonationLevel.Impersonate; //(default)
	/// 
	///     4.) Ensure EnablePriveleges = true. 
	///             ManagementScope.Options.EnablePrivileges = true //sets SeDebugPrivilege
	/// 
	///     5.) Ensure that all object security is granting you rights as well.  (DCOM security)
	/// 
	///     6.) ensure that Windows Firewall Exception is created for Windows Management Instrumentation.
	///         
	///     7.) The administrative templates for Group Policy (grouppolicy.admx) have been added.  (Vista & Server 2008 ONLY)
	///             DCOMServer - Enables administratorts to specify Access, Launch and Activation permissions for DCOM servers.
	///             
	///     8.) Can use DCOMcnfg. 
	///             Drill down to "component services\com security" and grant administrators group "remote activate".
	///             This can also be done programmatically in vb.net...componservices.classes.computer.remoteactive = true;
	///		
	///     9.) Another way of setting access: dcomutils.allowremoteconnection (machinename,true/false);
	///	Reference:
	///		http://msdn.microsoft.com/library/en-us/wmisdk/wmi/win32_process_methods.asp?frame=true
	/// </summary>
	public static class WmiHelper
	{
		#region private
		/// <summary>
		/// Set the user credential and impersonation-level.
		/// </summary>
		/// <param name="scope">The manage scope that will be authenticated.</param>
		/// <param name="token">The user credential information.</param>
		private static void AddScopeAuthentication(ManagementScope scope, AuthToken token)
		{
			if (scope == null)
				throw new ArgumentNullException("scope");

			if (token != null)
			{
				scope.Options.Username = token.Username;
				scope.Options.Password = token.Password;
			}
		}
		#endregion

		#region Utility functions
		/// <summary>
		/// Check whether a specified directory exists or not
		/// 
		/// This function use Win32_Directory WMI class to check whether
		/// a directory exists or not. The class retrieves all file items 
		/// including both normal file and directory or sub-directory, 
		/// that is, there's no separate WMI class for directory.
		/// Normally, file system is considered as tree instead of graph, 
		/// so the class will retrieve at most one file item for each query no matter 
		/// how strict the query/filter condition is.
		/// </summary>
		/// <param name="hostname"> The remote target machine.</param>
		/// <param name="path">The directory that needs to be checked</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>True of the specified directory exists; otherwise false</returns>
		/// <remarks>
		/// Note that we can not use CIM_DIRECTORYCONTAINSFILE class because it doesn't return recursive result while
		/// CIM_COMPONENTCS returns too many results that we need to dig into them one by one.
		/// </remarks>
		public static bool DirectoryExists(string hostname, string path, AuthToken scopeAuthToken)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				path = path.Replace("'", "''").Replace(@"\", @"\\");
				string query = string.Format("select Name from CIM_Directory where Name = '{0}'", path);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objCimDirectory in searcher.Get())
					{
						return true;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
			return false;
		}

		/// <summary>
		/// Get the first TEMP folder path specified in the environment
		/// 
		/// This function retrieve the TEMP folders specified in the environment by WMI classes.
		/// First, it retrieves the Windows installation path by Win32_OperatingSystem class.
		/// Then, it changes to Win32_Environment class to retrieve the TEMP folders in the environment.
		/// The paths could contain string "%SYSTEMROOT%".
		/// Finally, replace "%SYSTEMROOT%" with the windows path retrieved to return the first valid TEMP folder.
		/// 
		/// Note that there may be two kinds of TEMP folder, the first for local user such as 
		/// c:\Document and Settings\Administrator\Local Settings\temp, the other for system
		/// such as c:\%SYSTEM%\temp. This function only retrieves the later one,
		/// that is, TEMP folder for system. The reason to do this is that the individual user's TMP
		/// folder is not as stable as system's.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The first TEMP folder path specified in the environment</returns>
		public static string GetWindowsTempDirectory(string hostname, AuthToken scopeAuthToken)
		{
			string windowsDir = GetWindowsDirectory(hostname, scopeAuthToken);
			if (windowsDir != null)
			{
				try
				{
					ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
					AddScopeAuthentication(scope, scopeAuthToken);

					ObjectQuery query = new ObjectQuery("select VariableValue from Win32_Environment WHERE Name = 'TEMP' AND UserName = '<SYSTEM>'");
					using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
					{
						foreach (ManagementObject objWin32Environment in searcher.Get())
						{
							// The path temp path may contain "%SYSTEMROOT%" which is the real sub-string in the path string
							// rather than environment variable, so replace it manually.
							return Regex.Replace(objWin32Environment["VariableValue"].ToString(), "%SYSTEMROOT%", windowsDir, RegexOptions.IgnoreCase);
						}
					}
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

				}
			}
			return null;
		}

		/// <summary>
		/// Get the Windows directory path installed.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The Windows directory path on the remote target machine</returns>
		/// <example>An example of such as path, "c:\Windows"</example>
		public static string GetWindowsDirectory(string hostname, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				ObjectQuery query = new ObjectQuery("select WindowsDirectory from Win32_OperatingSystem");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
				{
					foreach (ManagementObject objWin32OperatingSystem in searcher.Get())
					{
						return objWin32OperatingSystem["WindowsDirectory"].ToString();
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{

				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return null;
		}

		/// <summary>
		/// Get the System directory path installed.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The System directory path on the remote target machine</returns>
		/// <example>An example of such as path, "c:\Windows\system32"</example>
		public static string GetSystemDirectory(string hostname, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				ObjectQuery query = new ObjectQuery("select SystemDirectory from Win32_OperatingSystem");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
				{
					foreach (ManagementObject objWin32OperatingSystem in searcher.Get())
					{
						return objWin32OperatingSystem["SystemDirectory"].ToString();
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{

				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return null;
		}

		/// <summary>
		/// Get a path to a share
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="shareName">The share name that the path needs to be retrieved</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>A path to a share</returns>
		public static string GetSharePath(string hostname, string shareName, AuthToken scopeAuthToken)
		{
			if (shareName == null)
				throw new ArgumentNullException("shareName");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				shareName = shareName.Replace("'", "''").Replace(@"\", @"\\");
				string query = string.Format("select path from Win32_Share where name = '{0}'", shareName);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objWin32Share in searcher.Get())
					{
						return objWin32Share.GetPropertyValue("path") as string;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
			return null;
		}

		/// <summary>
		/// Return the version of the file
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="path">the file path that needs to be retrieved the version of</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>Return System.Version instance for the file specified</returns>
		public static Version GetFileVersion(string hostname, string path, AuthToken scopeAuthToken)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				path = path.Replace("'", "''").Replace(@"\", @"\\");
				string query = string.Format("select Version from CIM_DataFile where Name = '{0}'", path);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objCimDataFile in searcher.Get())
					{
						string version = Convert.ToString(objCimDataFile["Version"]);
						version = version.Replace(", ", ".");
						if (!string.IsNullOrEmpty(version))
						{
							int index = version.IndexOf(' ');
							if (index != -1)
								version = version.Substring(0, index);
							return new Version(version);
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
			return null;
		}

		/// <summary>
		/// Copy the source file the destination file
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="source">The source file that needs to be copied</param>
		/// <param name="destination">The destination file/path</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The return of Win32_DataFile Copy() method.</returns>
		public static uint CopyFile(string hostname, string source, string destination, AuthToken scopeAuthToken)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (destination == null)
				throw new ArgumentNullException("destination");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				source = source.Replace("'", "''").Replace(@"\", @"\\");
				string query = string.Format("select * from CIM_DataFile where Name = '{0}'", source);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objCimDataFile in searcher.Get())
					{
						return (uint)objCimDataFile.InvokeMethod("Copy", new object[] { destination });
					}
				}
				return 9;	// Invalid object: source file not found
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
		}

		/// <summary>
		/// Delete the file specified
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="path">The file path that needs to be deleted</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The return of Win32_DataFile Delete() method.</returns>
		public static uint DeleteFile(string hostname, string path, AuthToken scopeAuthToken)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				path = path.Replace("'", "''").Replace(@"\", @"\\");
				string query = string.Format("select * from CIM_DataFile where Name = '{0}'", path);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objCimDataFile in searcher.Get())
					{
						return (uint)objCimDataFile.InvokeMethod("Delete", new object[0]);
					}
				}
				return 0;
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
		}
		#endregion

		#region CPU Family
		/// <summary>
		/// The architectures that Point Backup supports.
		/// </summary>
		public static CpuFamily GetWindowsCpuFamily(string hostname, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				ObjectQuery query = new ObjectQuery("select VariableValue from Win32_Environment WHERE Name = 'PROCESSOR_ARCHITECTURE' AND UserName = '<SYSTEM>'");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
				{
					foreach (ManagementObject objWin32Environment in searcher.Get())
					{
						object val = objWin32Environment["VariableValue"];
						string architecture = val != null ? val.ToString() : String.Empty;
						if (String.Compare(architecture, "x86", true) == 0)
							return CpuFamily.x86;
						
						// Assume that ia64 supports all versions.
						if (String.Compare(architecture, "ia64", true) == 0)
							return CpuFamily.ia64;
						
						// Assume that Intel em64t supports all versions (as Amd64 does)
						if (String.Compare(architecture, "amd64", true) == 0)
							return CpuFamily.x64;
						if (String.Compare(architecture, "em64t", true) == 0)
							return CpuFamily.x64;

						// Unsupported...
						return CpuFamily.Unsupported;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return CpuFamily.Unsupported;
		}
		
		/// <summary>
		/// This function returns the architecture of the machine(specified) 
		/// by using an enum from the this class.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The architectures that the target machine supports.</returns>
		public static CpuFamily GetCpuFamily(string hostname, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				ObjectQuery query = new ObjectQuery("select Architecture from Win32_Processor");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
				{
					// There could be multiple CPUs on the same machine, but we just need one
					// since all CPUs are supposed to be the same architecture.
					foreach (ManagementObject objWin32Processor in searcher.Get())
					{
						int arch = int.Parse(objWin32Processor["Architecture"].ToString());
						switch (arch)
						{
						case 0: 
							return CpuFamily.x86;
						case 6: 
							return CpuFamily.ia64;
						case 9: 
							return CpuFamily.x64;
						default: 
							return CpuFamily.Unsupported;
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
			return CpuFamily.Unsupported;
		}
		#endregion

		#region Service operations
		/// <summary>
		/// Return a boolean value to indicates whether the specified service exists
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="serviceName">The service name that will be tested</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>Return true if it exists, false otherwise.</returns>
		public static bool ServiceExists(string hostname, string serviceName, AuthToken scopeAuthToken)
		{
			if (serviceName == null)
				throw new ArgumentNullException("serviceName");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				string query = string.Format("select Name from Win32_Service where Name = '{0}'", serviceName.Replace("'", "''"));
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objWin32Service in searcher.Get())
					{
						return true;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return false;
		}

		/// <summary>
		/// Return the file path of the service executable
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="serviceName">The service name that will be retrieved</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>Return the path of the service executable; null if it does not exist.</returns>
		public static string GetServiceExecutablePath(string hostname, string serviceName, AuthToken scopeAuthToken)
		{
			if (serviceName == null)
				throw new ArgumentNullException("serviceName");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				string query = string.Format("select PathName from Win32_Service where Name = '{0}'", serviceName.Replace("'", "''"));
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objWin32Service in searcher.Get())
					{
						string pathName = objWin32Service.GetPropertyValue("PathName") as string;
						return pathName != null ? pathName.Trim('"') : null;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return null;
		}
		#endregion

		#region Process operations
		/// <summary>
		/// Return a boolean value to indicate whether process ID could be retrieved
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="processName">The process name that needs to be retrieved the ID of.</param>
		/// <param name="processId">The returning process ID that has been retrieved of the process specified.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>
		/// Return true if it could retrieve the process id, otherwise false.
		/// </returns>
		public static bool TryGetProcessID(string hostname, string processName, out uint processId, AuthToken scopeAuthToken)
		{
			if (processName == null)
				throw new ArgumentNullException("processName");

			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				string query = string.Format("SELECT ProcessId FROM Win32_Process WHERE Name = '{0}'", processName.Replace("'", "''"));
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject objWin32Process in searcher.Get())
					{
						processId = uint.Parse(objWin32Process["ProcessId"].ToString());
						return true;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			processId = 0;
			return false;
		}

		/// <summary>
		/// Launch a application on a remote target machine with 
		/// the command line specified.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="commandLine">The command line that includes application path and parameters.</param>
		/// <param name="processId">The returning process id.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>
		/// Return true if the application was launched successfully(return code = 0) and
		/// the returned processId is not null, otherwise false.
		/// </returns>
		public static bool CreateProcess(string hostname, string commandLine, out uint processId, AuthToken scopeAuthToken)
		{
			try
			{
				using (ManagementClass mc = new ManagementClass("Win32_Process"))
				{
					ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
					AddScopeAuthentication(scope, scopeAuthToken);
					mc.Scope = scope;

					using (ManagementBaseObject parameters = mc.GetMethodParameters("Create"))
					{
						parameters["CommandLine"] = commandLine;

						using (ManagementBaseObject outParams = mc.InvokeMethod("Create", parameters, null))
						{
							uint returnValue = (uint)outParams["returnValue"];
							processId = outParams["processId"] != null ? (uint)outParams["processId"] : 0;
							return returnValue == 0 && outParams["processId"] != null;
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
		}

		/// <summary>
		/// This function will not return until the process specified is done or
		/// there's a time-out
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="processId">The process id returned by WMI classes</param>
		/// <param name="timeout">
		/// The timeout as TimeSpan format. It will return false if timeout.
		/// </param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		public static bool WaitForProcessToComplete(string hostname, uint processId, TimeSpan timeout, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				string query = string.Format("SELECT Name FROM Win32_Process WHERE ProcessId = {0}", processId);
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					DateTime timeOutPoint = DateTime.Now.Add(timeout);
					while (true)
					{
						using (ManagementObjectCollection results = searcher.Get())
						{
							if (results.Count == 0)	// Process is gone
								return true;
						}

						if (DateTime.Now >= timeOutPoint)
							return false;

						// About every 2 seconds, search for the process again.
						Thread.Sleep(2000);
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);

			}
		}
		#endregion

		#region Registry reading operations
		/// <summary>
		/// Enum all registry keys and sub-keys of the specified node
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The node to be enumerated</param>
		/// <param name="keyPath">The registry key path that to be enumerated</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>All sub-keys of the specified key</returns>
		public static string[] EnumRegistryKeys(string hostname, RegistryHive hive, string keyPath, AuthToken scopeAuthToken)
		{
			try
			{
				using (ManagementClass registry = new ManagementClass("StdRegProv"))
				{
					ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\default", hostname));
					AddScopeAuthentication(scope, scopeAuthToken);
					registry.Scope = scope;

					object[] inParams = new object[] { (uint)hive, keyPath, null };
					registry.InvokeMethod("EnumKey", inParams);
					return (string[])inParams[inParams.Length - 1];
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
		}

		/// <summary>
		/// Read the specified value of type string from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type string, null if no such value</returns>
		public static string GetRegistryStringValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetStringValue", scopeAuthToken);
		}

		/// <summary>
		/// Read the specified value of type string[] from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type string[], null if no such value</returns>
		public static string[] GetRegistryMultiStringValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<string[]>(hostname, hive, keyPath, valueName, "GetMultiStringValue", scopeAuthToken);
		}

		/// <summary>
		/// Read the specified expanded value of type string from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type string, null if no such value</returns>
		public static string GetRegistryExpandedStringValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetExpandedStringValue", scopeAuthToken);
		}
		
		/// <summary>
		/// Read the specified value of type uint from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type uint, null if no such value</returns>
		public static uint? GetRegistryDWordValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<uint?>(hostname, hive, keyPath, valueName, "GetDWORDValue", scopeAuthToken);
		}
		
		/// <summary>
		/// Read the specified value of type ulong from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type ulong, null if no such value</returns>
		public static ulong? GetRegistryQWordValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<ulong?>(hostname, hive, keyPath, valueName, "GetQWORDValue", scopeAuthToken);
		}
		
		/// <summary>
		/// Read the specified value of type byte[] from the specified registry path.
		/// </summary>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type byte[], null if no such value</returns>
		public static byte[] GetRegistryBinaryValue(string hostname, RegistryHive hive, string keyPath, string valueName, AuthToken scopeAuthToken)
		{
			return GetRegistryValue<byte[]>(hostname, hive, keyPath, valueName, "GetBinaryValue", scopeAuthToken);
		}

		/// <summary>
		/// Read the specified value of type T from the specified registry path.
		/// </summary>
		/// <typeparam name="T">The return value type of the specified registry key value</typeparam>
		/// <param name="hostname">The remote target machine.</param>
		/// <param name="hive">The root node(HKEY_KEY_MACHINE or HKEY_CURRENT_USER)</param>
		/// <param name="keyPath">The registry key path that the value to be read is in.</param>
		/// <param name="valueName">The value name that will be read.</param>
		/// <param name="readMethod">The method name to 
		/// call StdRegProv.GetStringValue/GetMultiStringValue/GetExpandedStringValue/GetDWORDValue/GetQWORDValue/GetBinaryValue</param>
		/// <param name="scopeAuthToken">General settings for authentication when connecting to WMI.</param>
		/// <returns>The value of type T, null if no such value</returns>
		private static T GetRegistryValue<T>(string hostname, RegistryHive hive, string keyPath, string valueName, string readMethod, AuthToken scopeAuthToken)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\default", hostname));
				AddScopeAuthentication(scope, scopeAuthToken);

				using (ManagementClass registry = new ManagementClass("StdRegProv"))
				{
					registry.Scope = scope;

					// The last object must be the "out" parameter
					object[] inParams = new object[] { (uint)hive, keyPath, valueName, null}; 
					registry.InvokeMethod(readMethod, inParams);
					return (T)inParams[inParams.Length - 1];
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
		}
		#endregion

        #region Service Check
        /// <summary>
        /// Method used to know the state of a Windows Service
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns>TRUE if service is disabled.</returns>
        public static bool IsServiceDisabled(string serviceName)
        {
            try
            {
                using (ManagementObject serviceObject = new ManagementObject(string.Format("Win32_Service.Name='{0}'", serviceName)))
                {
                    serviceObject.Get();
                    var statemode = serviceObject["StartMode"].ToString();

                    if (!string.IsNullOrEmpty(statemode) && statemode.Equals("Disabled"))
                        return true;
                    else return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }
        #endregion

        #region Help Methods
        /// <summary>
        /// Method to support moved volumes change
        /// </summary>
        /// <returns>Collection of valumes moved</returns>
        public static IEnumerable<string> GetNoRootMountPoints()
		{
			const int rootPathLength = 27;
			const int mountPathOffset = 22;

			List<string> moves = new List<string>();

			var scope = new ManagementScope(@"root\CIMV2");
			var query = new ObjectQuery("SELECT Directory FROM Win32_MountPoint");
			try
			{
				using (var searcher = new ManagementObjectSearcher(scope, query))
				{
					moves.AddRange(
						searcher.Get().Cast<ManagementBaseObject>()
						.Select(queryObj => queryObj["Directory"].ToString())
						.Where(path => path.Length != rootPathLength)
						.Select(path => path.Substring(mountPathOffset, path.Length - 23))
						.Select(path => path.Replace(@"\\", @"\")));
				}
			}
			catch (ManagementException e)
			{
				throw new InvalidOperationException("Could not retrieve Volumes list from WMI counters", e);
			}
			return moves;
		}

		/// <summary>
		/// Method to get exposed share in server
		/// </summary>
		/// <returns>Collecion of exposed locations</returns>
		public static IDictionary<string, string> GetSharedLocations(string hostname)
		{
			IDictionary<string, string> results = new Dictionary<string, string>();
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\CimV2", hostname));
				AddScopeAuthentication(scope, null);

				var query = "Select Name, Path From Win32_Share";
				using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				{
					foreach (ManagementObject queryObj in searcher.Get())
					{
						var path = queryObj["Path"].ToString();
						string name = queryObj["Name"].ToString();
						if (!results.ContainsKey(name))
						{
							results.Add(name, path);
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new InvalidOperationException(string.Format("Could not connect to {0}.", hostname), e);
			}
			return results;
		}
        #endregion
	}
}
