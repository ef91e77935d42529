/*
 * Holds one saved connection to a management service. Its identity, endpoint and encrypted user
 * name are serialized. Session state such as status, admin flags, the farms found and the active
 * farm is marked non-serialized and rebuilt on deserialization. Farm details live in a dictionary
 * keyed by farm id, and ContainsFarmId guards most lookups into it. The active farm is a Guid into
 * that dictionary, or Guid.Empty when none is chosen. Callers fill the dictionary through
 * AddFarmConnectionInfo and then pick a farm with UpdateActiveFarm; the version queries read the
 * chosen entry and fall back to SERVER_2007 when no farm matches.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Application.ManagementModels
{
	[Serializable()]
	public class FarmConnection
	{
		#region Attributes accesor

		/// <summary>
		/// Only the encrypted form of the user name is stored, so this is what gets serialized;
		/// Username encrypts on set and decrypts on get.
		/// </summary>
		private string encryptedUsername;
		
		public Guid Id { get; set; }
		
		public string Name { get; set; }
		
		public Uri ManagementServiceEndpoint { get; set; }
		
		public string Username 
		{ 
			// Decryption failures are logged at debug level and yield null instead of throwing, so
			// callers must handle a null name.
			get
			{
				string userName = null;
				try
				{
					userName = EncryptionHelper.QuickDecrypt(this.encryptedUsername);
				}
				catch (Exception exception)
				{
					Logger.Instance.Debug(exception);
				}

				return userName;
			}

			set
			{
				string userName = value;
				try
				{
					// Null or empty input clears the stored value rather than encrypting an empty
					// string; if encryption throws, the previous encrypted value is kept.
					if (!string.IsNullOrEmpty(userName))
					{
						this.encryptedUsername = EncryptionHelper.QuickEncrypt(userName);
					}
					else
					{
						this.encryptedUsername = null;
					}
				}
				catch (Exception exception)
				{
					Logger.Instance.Debug(exception);
				}
			}
		}

		/// <summary>
		/// Non-serialized, so this initializer only applies to new instances; after deserialization
		/// the OnDeserializing method sets it back to true.
		/// </summary>
		[NonSerialized]
		bool firstTimeConnection = true;
		/// <summary>
		/// Specifies whether if it's the first time the menu is going to connect to the service
		/// </summary>
        public bool FirstTimeConnection
        {
            get { return this.firstTimeConnection; }
            set { this.firstTimeConnection = value; }
        }

		[NonSerialized]
		FarmConnectionStatus status;

        public FarmConnectionStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

		[NonSerialized]
		bool userIsMgmtServiceAdmin;

		/// <summary>
		/// Specifies whether the user is a management service administrator or not
		/// </summary>
        public bool UserIsMgmtServiceAdmin
        {
            get { return this.userIsMgmtServiceAdmin; }
            set { this.userIsMgmtServiceAdmin = value; }
        }

		[NonSerialized]
		bool userIsFarmAdmin;
		/// <summary>
		/// Specifies whether the user has admin rights to the current farm
		/// </summary>
        public bool UserIsFarmAdmin
        {
            get { return this.userIsFarmAdmin; }
            set { this.userIsFarmAdmin = value; }
        }
		

		[NonSerialized]
		bool checkedForUpgrade;
		public bool CheckedForUpgrade
        {
            get { return checkedForUpgrade; }
            set { checkedForUpgrade = value; }
        }

		/// <summary>
		/// Unlike the neighbouring flags, this field is not marked NonSerialized, so its value is
		/// persisted with the connection.
		/// </summary>
		private bool _isCheckedForLicenseWarning;
		public bool IsCheckedForLicenseWarning
		{
			get
			{
				return _isCheckedForLicenseWarning;
			}

			set
			{
				_isCheckedForLicenseWarning = value;
			}
		}

		/// <summary>
		/// Maps farm id to its details; it is created in the constructors and on deserialization,
		/// and it has no setter.
		/// </summary>
		[NonSerialized]
		Dictionary<Guid, FarmConnectionInfo> farmConnectionsInfo;
        public Dictionary<Guid, FarmConnectionInfo> FarmConnectionsInfo
        {
            get { return farmConnectionsInfo; }
        }

        /// <summary>
        /// Guid.Empty means no farm is active; GetActiveFarm returns null for any id not in the
        /// dictionary.
        /// </summary>
        [NonSerialized]
		Guid activeFarm;
        public Guid ActiveFarm
        {
            get { return activeFarm; }
            set { activeFarm = value; }
        }
		
		#endregion Attributes accesor

        #region Constructors

        public FarmConnection(string name)
        {
            // Each new connection gets a fresh id independent of its name, so two connections may
            // share a name.
            this.Id = Guid.NewGuid();
            this.Name = name;
            this.farmConnectionsInfo = new Dictionary<Guid, FarmConnectionInfo>();
            this.activeFarm = Guid.Empty;
        }

        public FarmConnection(string name, string managementServiceComputer, uint managementServicePort)
            : this(name)
        {
            // The endpoint is built from host and port by Broker.GetBaseAddressForProvider; the
            // Uri constructor throws if the returned text is not a valid absolute URI.
            this.ManagementServiceEndpoint = new Uri(Shared.Service.Broker.GetBaseAddressForProvider(managementServiceComputer, (int)managementServicePort));
			// Repeats what this(name) already set, leaving a fresh empty dictionary and no active
			// farm.
			this.farmConnectionsInfo = new Dictionary<Guid, FarmConnectionInfo>();
            this.activeFarm = Guid.Empty;
        }

        public FarmConnection(string name, Uri managementServiceEndpoint)
            : this(name)
        {
            this.ManagementServiceEndpoint = managementServiceEndpoint;
			this.farmConnectionsInfo = new Dictionary<Guid, FarmConnectionInfo>();
            this.activeFarm = Guid.Empty;
        }
        #endregion Constructors

        #region Farm Connection Methods

        public bool HasUpgradableBackupServices()
        {
            // Returns true as soon as any farm lists at least one upgradable backup service; null
            // or empty lists are skipped.
            if (this.farmConnectionsInfo != null && this.farmConnectionsInfo.Count > 0)
            {
                foreach (KeyValuePair<Guid, FarmConnectionInfo> key in this.farmConnectionsInfo)
                {
                    if (key.Value.UpgradableBackupServices != null && key.Value.UpgradableBackupServices.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public List<string> GetAllUpgradableBackupServices()
        {
            List<string> upgradableServices = new List<string>();

            if (this.farmConnectionsInfo != null && this.farmConnectionsInfo.Count > 0)
            {
                foreach (FarmConnectionInfo farmInfo in this.farmConnectionsInfo.Values)
                {
                    if (farmInfo.UpgradableBackupServices != null && farmInfo.UpgradableBackupServices.Count > 0)
                    {
                        // Lists are concatenated without removing duplicates, so a service listed
                        // under two farms appears twice.
                        upgradableServices.AddRange(farmInfo.UpgradableBackupServices);
                    }
                }
            }

            return upgradableServices;
        }

        public List<string> GetUpgradableBackupServices(Guid farmId)
        {
            List<string> upgradableServices = new List<string>();

            if (this.farmConnectionsInfo != null && this.farmConnectionsInfo.Count > 0 && this.ContainsFarmId(farmId))
            {
                // Hands back the farm's own list, not a copy, so changes by the caller alter the
                // stored farm info; if that list is null, null is returned.
                upgradableServices = this.farmConnectionsInfo[farmId].UpgradableBackupServices;
            }

            return upgradableServices;
        }
        /// <summary>
        ///  Gets the user name used to connect to management service, or the current Windows user when none is set
        /// </summary>
        public string GetUserName()
        {
            string userName = null;

            try
            {
                if (String.IsNullOrEmpty(Username))
                {
                    userName = WindowsIdentity.GetCurrent().Name;
                }
                else
                {
                    userName = Username;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
            }
            return userName;
        }

        /// <summary>
        /// Returns SharePoint version for active Farm
        /// </summary>
        public Shared.SharePointVersion GetActiveFarmSharePointVersion()
        {
            // With no active farm, or an active id missing from the dictionary, SERVER_2007 is
            // reported as the default version.
            if (GetActiveFarm() != null)
            {
                return this.GetActiveFarm().GetSharePointVersion();
            }
            else
            {
                return SharePointVersion.SERVER_2007;
            }
        }

        /// <summary>
        /// Returns SharePoint version for the specified Farm
        /// </summary>
        public Shared.SharePointVersion GetSharePointVersion(Guid farmId)
        {
            // Any exception from the farm's own version lookup is logged and treated like an
            // unknown farm, giving SERVER_2007.
            try
            {
                if (this.ContainsFarmId(farmId))
                {
                    return this.farmConnectionsInfo[farmId].GetSharePointVersion();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
            }

            return SharePointVersion.SERVER_2007;
        }

        /// <summary>
        /// Returns true if MOSS 2007 is installed on the active farm
        /// </summary>
        public bool IsActiveFarmMoss()
        {
            SharePointVersion version = this.GetActiveFarmSharePointVersion();

            // Only MOSS_2007 counts; a missing active farm yields SERVER_2007 and so false.
            return version == SharePointVersion.MOSS_2007;
        }

        /// <summary>
        /// Returns true if MOSS 2007 is installed on the specified farm
        /// </summary>
        public bool IsFarmmoss(Guid farmId)
        {
            return this.GetSharePointVersion(farmId) == SharePointVersion.MOSS_2007;
        }

        public FarmConnectionInfo GetActiveFarm()
        {
            if (this.ContainsFarmId(activeFarm))
            {
                return this.farmConnectionsInfo[activeFarm];
            }
            return null;
        }

        public bool ContainsFarmId(Guid farmId)
        {
            // Checks for null and for an empty dictionary before the key lookup, so it can be
            // called before any farm is added.
            return this.FarmConnectionsInfo != null && this.FarmConnectionsInfo.Count > 0 && this.FarmConnectionsInfo.ContainsKey(farmId);
        }

        public bool AddFarmConnectionInfo(FarmConnectionInfo newFarm)
        {
            // A null farm returns false; a farm whose id is already present is not replaced, the
            // method returns false and the existing entry stays.
            if (newFarm != null && !this.farmConnectionsInfo.ContainsKey(newFarm.FarmId))
            {
                this.farmConnectionsInfo.Add(newFarm.FarmId, newFarm);
                return true;
            }

            return false;
        }

        public bool RemoveFarmConnectionInfo(Guid farmId)
        {
            if (this.ContainsFarmId(farmId))
            {
                // Removing the active farm does not clear activeFarm, so GetActiveFarm returns
                // null until UpdateActiveFarm picks another.
                this.FarmConnectionsInfo.Remove(farmId);
                return true;
            }

            return false;
        }

        public void UpdateActiveFarm(Guid farmId, bool force)
        {
            // A known id always becomes active. Example: with farms A and B and A active,
            // UpdateActiveFarm(C, true) changes nothing; with no farm active yet, it picks the
            // first dictionary key instead.
            if (this.ContainsFarmId(farmId))
            {
                this.activeFarm = farmId;
            }
            else if(this.activeFarm == Guid.Empty & force)
            {
                this.ConvertFirstFarmToActiveFarm();
            }
        }

        public void ConvertFirstFarmToActiveFarm()
        {
            if (this.farmConnectionsInfo != null && this.farmConnectionsInfo.Count > 0)
            {
                // Dictionary enumeration order is not guaranteed by .NET, so "first" means
                // whichever key the enumerator yields first, not necessarily the first one added.
                foreach (Guid key in this.farmConnectionsInfo.Keys)
                {
                    this.activeFarm = key;
                    break;
                }
            }
            else
            {
                // Uses the property setter, which has the same effect as assigning the field.
                this.ActiveFarm = Guid.Empty;
            }
        }

        public void GetFarmCredentials(Guid farmId, out string userName, out string password)
        {
            userName = password = null;
            FarmConnectionInfo farmInfo;
            // Reads the dictionary directly rather than through ContainsFarmId; an unknown id or
            // missing metadata leaves both outputs null.
            if (this.FarmConnectionsInfo.TryGetValue(farmId, out farmInfo))
            {
                if (farmInfo.Metadata != null)
                {
                    userName = farmInfo.Metadata.AdminisratorAccount;
                    password = farmInfo.Metadata.AdministratorPassword;
                }
            }
        }

        public override string ToString()
        {
            // Status prints the session status, which is None after deserialization; the build
            // version and MOSS fields are fixed text and are not read from any farm.
            return String.Format("FarmConnection: Id = {0}, Name = {1}, ManagementServiceEndpoint = {2}, Status = {3}, FarmBuildVersion = {4}, FarmIsMOSS = {5}",
                                 this.Id,
                                 this.Name,
                                 this.ManagementServiceEndpoint,
                                 this.status,
                                 "Unknown",
                                 false.ToString());
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Attributes of this class that should be initilized when deserialized
        /// </summary>
        /// <param name="context"></param>
        [OnDeserializing]
        void InitializeNonSerializedFields(StreamingContext context)
        {
            // Constructors do not run when a serialized instance is restored, so without these
            // assignments farmConnectionsInfo would be null and firstTimeConnection false;
            // checkedForUpgrade is not set here and keeps its default of false.
            this.firstTimeConnection = true;
            this.status = FarmConnectionStatus.None;
            this.userIsMgmtServiceAdmin = false;
            this.userIsFarmAdmin = false;
            this.farmConnectionsInfo = new Dictionary<Guid, FarmConnectionInfo>();
            this.activeFarm = Guid.Empty;
        }

        #endregion
    }
}
