/*
 * Answers whether a user administers the farm, a site collection or a single site, and grants the
 * service user full control of every web application in the local farm. The site and
 * site-collection checks first compare the user with the explicit administrators. They can then
 * fall back to IsUserFullControlByPolicy and IsUserSPFarmAdmin, so a farm administrator or a
 * holder of a full-control policy passes at every level. IsUserSPFarmAdmin reads the flag that
 * EnsureServiceUserIsSPFarmAdmin stores on BackupServer.Instance, so that method must run first
 * for the service-user shortcut to work. Most lookup failures are logged or swallowed and the
 * check reports false.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Configuration;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Accounts;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
	/// <summary>
	/// SharePoint security helper for partial backup and restore.
	/// </summary>
	internal static class SPSecurityHelper
	{
		#region Methods

		#region IsAppUserFarmAdmin
		/// <summary>
		/// Checks whether the service user is a SP farm administrator and records the result on the backup server.
		/// </summary>
		internal static void EnsureServiceUserIsSPFarmAdmin()
		{
			// The answer is stored on BackupServer.Instance so later calls to IsUserSPFarmAdmin
			// can read it without querying the farm again.
			if (SPFarm.Local.CurrentUserIsAdministrator())
			{
				Logger.Instance.Debug(string.Format("Service user {0} is farm administrator of local SharePoint farm", BackupServer.Instance.ServiceUsername));

				BackupServer.Instance.ServiceUserIsFarmAdministrator = true;
				return;
			}

			Logger.Instance.Error(string.Format(LocalizedStrings.Exception_ServiceUserCouldNotAccessFarm, BackupServer.Instance, "Current user is not a SharePoint farm administrator."));

			// Both branches set the flag, so a repeated call never leaves a stale true from an
			// earlier check.
			BackupServer.Instance.ServiceUserIsFarmAdministrator = false;
		}

		/// <summary>
		/// Checks both if the given username is the service user running the application and, if it is, whether the service user is a 
		/// farm adminsitrator; or if the given user is a member of the local group WSS_ADMIN_WPG.
		/// </summary>
		/// <remarks>Impersonation is not required for this method.</remarks>
		/// <param name="username">The username.</param>
		/// <returns><see langword="true"/> if the given user is a SP farm administrator.  <see langword="false"/> otherwise</returns>
		public static bool IsUserSPFarmAdmin(string username)
		{
			try
			{
				Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Checking if application user {0} is the same as service user {1}...", username, BackupServer.Instance.ServiceUsername));

				// The comparison ignores case under the current culture, so "DOMAIN\svc" and
				// "domain\SVC" count as the same account.
				if (string.Compare(username, BackupServer.Instance.ServiceUsername, StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					// This is the flag set by EnsureServiceUserIsSPFarmAdmin. If that method has
					// not run, the value is whatever BackupServer.Instance holds.
					if (BackupServer.Instance.ServiceUserIsFarmAdministrator)
					{
						Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Application user {0} is the same user as service user {1}, and the service user is the farm administrator.", username, BackupServer.Instance.ServiceUsername));
						return true;
					}
					else
						Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Application user {0} is the same user as service user {1}, but the service user is NOT a farm administrator.", username, BackupServer.Instance.ServiceUsername));
				}
				else
					Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Application user {0} is NOT the same as the service user {1}", username, BackupServer.Instance.ServiceUsername));

			}
			catch (Exception ex)
			{
				// A failure here does not end the check. Control falls through to the
				// WSS_ADMIN_WPG membership test below.
				Logger.Instance.Warn(string.Format("IsUserSPFarmAdmin: Could not determine if application user {0} is the same as service user because of: {1}", username, ex.Message));
			}

			//not the same as the service account backup runs under
			try
			{
				string adminAccount;

				// The Server object is built from the machine name alone and is used only to read
				// its domain role and domain name.
				Server localServer = new Melretro.Dorvetro.Shared.Accounts.Server(Environment.MachineName, null, null, null);

				// On a primary or backup domain controller the group name is qualified with the
				// domain name, and otherwise with the machine name. For example, on a member
				// server SRV1 it becomes "SRV1\WSS_ADMIN_WPG".
				if ((localServer.DomainRole == OSDomainRole.PrimaryDomainController) || (localServer.DomainRole == OSDomainRole.BackupDomainController))
				{
					adminAccount = string.Format("{0}\\{1}", localServer.DomainName, "WSS_ADMIN_WPG");
				}
				else
				{
					adminAccount = string.Format("{0}\\{1}", Environment.MachineName, "WSS_ADMIN_WPG");
				}

				Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Checking if application user {0} is member of group {1}...", username, adminAccount));
				// Group membership is the only way a user other than the service user can pass
				// this check.
				bool result = AccountsHelper.IsUserMemberOfGroup(username, adminAccount);

				if (result)
				{
					Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Application user {0} is member of group {1}", username, adminAccount));
				}
				else
				{
					Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin: Application user {0} is NOT member of group {1}", username, adminAccount));
				}

				return result;
			}
			catch (Exception ex)
			{
				string message = string.Format("IsUserSPFarmAdmin: Could not determine if application user {0} is a farm administrator because of: {1}", username, ex.Message);
				Logger.Instance.Warn(message);
			}

			// Reached when the service-user path did not return true and the group check threw.
			return false;
		}
		#endregion

		#region FullControlToWebApplications
		/// <summary>
		/// Each web application gets its own try, so a failed grant is logged and the loop moves on
		/// to the next one. The outer catch covers failures while building or walking the
		/// collections, and such a failure skips every grant that has not been made yet.
		/// </summary>
		internal static void GrantFullControlToWebApplications()
		{
			try
			{                
				SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
				foreach (SPWebService webServ in webServices)
				{
					foreach (SPWebApplication webApp in webServ.WebApplications)
					{
						try
						{
							webApp.GrantAccessToProcessIdentity(BackupServer.Instance.ServiceUsername, SPPolicyRoleType.FullControl);
						}
						catch (Exception ex)
						{
							Logger.Instance.Warn(string.Format("Could not grant full control to web application {0} for service user {1} because of: {2}", webApp.Name, BackupServer.Instance.ServiceUsername, ex));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn(string.Format("Could not grant full control to web applications for service user {0} because of: {1}",                                             
													BackupServer.Instance.ServiceUsername, ex));
			}
		}
		#endregion

		#region Web Application Policy
		/// <summary>
		/// Determines whether the given user has full control of the web application.
		/// </summary>
		/// <param name="webAppId">The web application id.</param>
		/// <param name="webAppName">Name of the web application.</param>
		/// <param name="username">The username to check.</param>
		/// <returns><see langword="true"/> if the user has full control of the web application; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username)
		{
			// Resolves the web application by id and name. A null result makes the overload below
			// return false.
			return IsUserFullControlByPolicy(SPObjectFinder.GetSPWebApplication(webAppId, webAppName), username);
		}

		/// <summary>
		/// Determines whether the given user has full control of the web application.
		/// </summary>
		/// <param name="spSite">The SPSite.</param>
		/// <param name="username">The username to check.</param>
		/// <returns><see langword="true"/> if the user has full control of the web application; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserFullControlByPolicy(SPSite spSite, string username)
		{
			// A null site returns false without touching the web application.
			return (spSite != null) && IsUserFullControlByPolicy(spSite.WebApplication, username);
		}

		/// <summary>
		/// Determines whether the given user has full control of the web application.
		/// </summary>
		/// <param name="spWebApplication">The SPWebApplication.</param>
		/// <param name="username">The username to check.</param>
		/// <returns><see langword="true"/> if the user has full control of the web application; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserFullControlByPolicy(SPWebApplication spWebApplication, string username)
		{
			if (spWebApplication != null)
			{
				// Under forms authentication the policy is looked up by the username with a fixed
				// prefix added. In every other mode the plain username is used.
				if (spWebApplication.Policies.AuthenticationMode == AuthenticationMode.Forms)
					username = string.Format("i:0#.w|{0}", username);

				Logger.Instance.Verbose(String.Format("Checking if user {0} has full control of web application \"{1}\" by web application policy.", username, spWebApplication.Name));
				// A user with no policy entry on this web application falls through to return
				// false.
				SPPolicy compAcctPolicy = spWebApplication.Policies[username];

				if (compAcctPolicy != null)
				{
					Logger.Instance.Verbose(String.Format("User {0} has {1} policy role binding(s).", username, compAcctPolicy.PolicyRoleBindings.Count));
					SPBasePermissions grantMask = (SPBasePermissions)0;
					foreach (SPPolicyRole policyRole in compAcctPolicy.PolicyRoleBindings)
					{
						// A deny mask on any single binding returns false at once, even if other
						// bindings grant every right.
						if (policyRole.DenyRightsMask != (SPBasePermissions)0)
						{
							Logger.Instance.Verbose(String.Format("User {0} has been denied rights by policy binding \"{1}\".  Rights denied: {2}.", username, compAcctPolicy.DisplayName, policyRole.DenyRightsMask));
							return false;
						}
						Logger.Instance.Verbose(String.Format("User {0} has been granted rights by policy binding \"{1}\".  Rights granted: {2}.", username, compAcctPolicy.DisplayName, policyRole.GrantRightsMask));
						grantMask |= policyRole.GrantRightsMask;
					}
					// This mask is only used in the log message below and lists the bits still
					// missing. For example, if the bindings grant everything except one bit, that
					// one bit is all it shows.
					SPBasePermissions missingGrants = (SPBasePermissions)long.MaxValue ^ grantMask;
					// Full control means the grants of all bindings together cover every bit of
					// long.MaxValue. No single binding has to grant them all on its own.
					if (((long)grantMask & long.MaxValue) == long.MaxValue)
					{
						Logger.Instance.Verbose(String.Format("User {0} has full control of web application \"{1}\"", username, spWebApplication.DisplayName));
						return true;
					}
					Logger.Instance.Verbose(String.Format("User {0} is missing some grants.  Effective grant mask: {1}.  Missing grants: {2}.", username, grantMask, missingGrants));
				}
			}
			return false;
		}
		#endregion

		#region Site Collections
		#region IsUserSiteCollectionAdmin
		/// <summary>
		/// Determines whether the given user is a site collection administrator.
		/// </summary>
		/// <param name="spSite">The SPSite.</param>
		/// <param name="username">The username.</param>
		/// <returns><see langword="true"/> if the user is a site collection administrator; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserSiteCollectionAdmin(SPSite spSite, string username)
		{
			// Uses the full check, including the web application policy and the farm administrator
			// fallbacks.
			return IsUserSiteCollectionAdmin(spSite, username, true);
		}

		/// <summary>
		/// Determines whether the given user is a site collection administrator.
		/// </summary>
		/// <param name="spSite">The SPSite.</param>
		/// <param name="username">The username.</param>
		/// <param name="checkFullControlAndFarmAdmin">Whether to check if the user has the Full Control permission of the web application and whether the user is a SharePoint farm administrator; or <see langword="false"/> to only check if the user is a site collection administrator.</param>
		/// <returns><see langword="true"/> if the user is a site collection administrator; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserSiteCollectionAdmin(SPSite spSite, string username, bool checkFullControlAndFarmAdmin)
		{
			try
			{
				// The owner and secondary-contact lookups are wrapped in empty catches, so a
				// missing or unreadable contact moves on to the next check instead of failing.
				if (string.Compare(spSite.Owner.LoginName, username, true) == 0)
					return true;
			}
			catch { }

			try
			{
				if (spSite.SecondaryContact != null)
				{
					if (string.Compare(spSite.SecondaryContact.LoginName, username, true) == 0)
						return true;
				}
			}
			catch { }

			// This lookup is not guarded. An exception while reading the root web's administrators
			// propagates to the caller.
			foreach (string admin in GetSiteAdmins(spSite.RootWeb))
			{
				if (String.Compare(admin, username, true) == 0)
					return true;
			}

			// The fallbacks are checked in order: policy first, then the farm administrator check,
			// which may query group membership.
			if (checkFullControlAndFarmAdmin)
			{
				// http://technet.microsoft.com/en-us/library/cc678863.aspx:
				// "Site collection administrators are also given the Full Control role through a web application policy."
				//
				if (IsUserFullControlByPolicy(spSite, username))
					return true;

				if (IsUserSPFarmAdmin(username))
					return true;
			}

			return false;
		}
		#endregion
		#endregion

		#region Web Sites
		/// <summary>
		/// Determines whether the given user is a site administrator for the specified web.
		/// </summary>
		/// <param name="spWeb">The SPWeb.</param>
		/// <param name="username">The username.</param>
		/// <returns><see langword="true"/> if the user is a site administrator; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserWebSiteAdmin(SPWeb spWeb, string username)
		{
			return IsUserWebSiteAdmin(spWeb, username, true);
		}

		/// <summary>
		/// Determines whether the given user is a site administrator for the specified web.
		/// </summary>
		/// <param name="spWeb">The SPWeb.</param>
		/// <param name="username">The username.</param>
		/// <param name="checkFullControlAndFarmAdmin">Whether to check if the user has the Full Control permission of the web application and whether the user is a SharePoint farm administrator; or <see langword="false"/> to only check if the user is a web site administrator.</param>
		/// <returns><see langword="true"/> if the user is a site administrator; <see langword="false"/> otherwise.</returns>
		internal static bool IsUserWebSiteAdmin(SPWeb spWeb, string username, bool checkFullControlAndFarmAdmin)
		{
			// Only the web's SiteAdministrators collection is checked here. The owner and
			// secondary contact of the site collection are not considered.
			foreach (string admin in GetSiteAdmins(spWeb))
			{
				if (String.Compare(admin, username, true) == 0)
					return true;
			}

			// Policy is checked on the web's parent site collection, because web application
			// policy applies to all sites beneath it.
			if (checkFullControlAndFarmAdmin)
			{
				// http://technet.microsoft.com/en-us/library/ee721057.aspx:
				// "Site collection administrators ... have full control of all sites in the entire site collection."
				//
				if (IsUserFullControlByPolicy(spWeb.Site, username))
					return true;

				if (IsUserSPFarmAdmin(username))
					return true;
			}

			return false;
		}
		#endregion

		#region GetSiteOwners
		/// <summary>
		/// Gets the Primary (owner) and Secondary Contacts for the Site Collection.
		/// </summary>
		/// <param name="spSite">The site.</param>
		/// <param name="owner">The owner (Primary Contact).</param>
		/// <param name="secondaryContact">The secondary contact.</param>
		internal static void GetSiteOwners(SPSite spSite, out string owner, out string secondaryContact)
		{
			// Each out value stays null when the contact is absent or reading it throws. The two
			// lookups are independent, so one failing does not clear the other.
			owner = null;
			try
			{
				if (spSite.Owner != null)
					owner = spSite.Owner.LoginName;
			}
			catch { }

			secondaryContact = null;
			try
			{
				if (spSite.SecondaryContact != null)
					secondaryContact = spSite.SecondaryContact.LoginName;
			}
			catch { }
		}
		#endregion

		#region GetSiteAdmins
		/// <summary>
		/// Gets the site administrators for a site.
		/// </summary>
		/// <param name="spWeb">The site.</param>
		/// <returns>A collection of user's login name, who are site administrators.</returns>
		internal static List<string> GetSiteAdmins(SPWeb spWeb)
		{
            // The list is sized to the administrator count and filled with login names in
            // collection order. It is empty when the web has no site administrators.
            List<string> exclusionList = new List<string>(spWeb.SiteAdministrators.Count);

            foreach (SPUser user in spWeb.SiteAdministrators)
            {
                exclusionList.Add(user.LoginName);
            }

            return exclusionList;
		}
		#endregion
		#region GetWebAdmins
		/// <summary>
		/// Gets the web administrators for a web.
		/// </summary>
		/// <param name="spWeb">The web.</param>
		/// <returns>A collection of login names, who are web administrators.</returns>
		internal static List<string> GetWebAdmins(SPWeb spWeb)
		{
			List<string> adminLoginNames = new List<string>();
			// Only webs with their own role assignments are examined. A web that inherits
			// permissions always returns an empty list.
			if (spWeb.HasUniqueRoleAssignments)
			{
				foreach (SPRoleAssignment roleAssignment in spWeb.RoleAssignments)
				{
					foreach (SPRoleDefinition roleDef in roleAssignment.RoleDefinitionBindings)
					{
						if (roleDef.Type == SPRoleType.Administrator)
						{
							// It's a user.
							SPUser user = roleAssignment.Member as SPUser;
							if (user != null)
								adminLoginNames.Add(user.LoginName);

							// It's a group.
							SPGroup group = roleAssignment.Member as SPGroup;
							if (group != null)
							{
								// Group members are expanded one level. A user who is assigned
								// directly and also through a group, or through two groups,
								// appears more than once.
								foreach (SPUser member in group.Users)
									adminLoginNames.Add(member.LoginName);
							}
						}
					}
				}
			}

			return adminLoginNames;
		}
		#endregion
		#endregion
	}
}
