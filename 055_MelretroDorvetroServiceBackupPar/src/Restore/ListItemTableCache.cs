/*
 * Keeps item-remapping tables per backup set for a short time during restores, in one shared
 * instance. A table stored with AddListItemTable is handed out once by GetListItemTable and
 * removed in the same step. A table that is never fetched is dropped by the Start loop once its
 * 30-minute expiry has passed. All dictionary access goes through syncLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
	internal sealed class ListItemTableCache : IDisposable
	{
		#region statics
		/// <summary>
		/// The only instance, created at type load. The constructor is private, so every caller
		/// shares these dictionaries.
		/// </summary>
		private static readonly ListItemTableCache instance = new ListItemTableCache();
		#endregion

		#region members
		/// <summary>
		/// Kept in step with listItemTables: every add and remove touches both dictionaries under
		/// the same lock.
		/// </summary>
		private readonly Dictionary<Guid, DateTime> cacheEntryExpirations;
		private readonly Dictionary<Guid, ListItemRemappingTable> listItemTables;
		private readonly object syncLock;
		private readonly ManualResetEvent stopHandle = new ManualResetEvent(false);

		private bool disposed;
		#endregion

		#region ctors
		private ListItemTableCache()
		{
			this.syncLock = new object();
			this.cacheEntryExpirations = new Dictionary<Guid, DateTime>();
			this.listItemTables = new Dictionary<Guid, ListItemRemappingTable>();
		}
		#endregion

		#region properties
		internal static ListItemTableCache Instance
		{
			get { return instance; }
		}
		#endregion

		#region IDisposable Pattern implimentation overrides
		/// <summary>
		/// Cleans up used resources.
		/// </summary>
		public void Dispose()
		{
			// Closing stopHandle means Start and Stop should not be called after this.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Cleans up used resources.
		/// </summary>
		/// <param name="disposing">if set to <see langword="true"/> then this instance is disposing.</param>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					if (this.stopHandle != null)
					{
						this.stopHandle.Close();
					}

				}

				this.disposed = true;
			}
		}

		/// <summary>
		/// Finalizes an instance of the class.
		/// </summary>
		~ListItemTableCache()
		{
			Dispose(false);
		}
		#endregion

		/// <summary>
		/// Blocks the calling thread until Stop is called, waking once a minute to purge expired
		/// entries.
		/// </summary>
		public void Start()
		{
			while (!this.stopHandle.WaitOne(TimeSpan.FromMinutes(1), false))
			{
				List<Guid> idsToRemove = new List<Guid>();

				// Expired ids are only collected under the lock, because the dictionary cannot be
				// changed while it is being enumerated. They are removed afterwards.
				lock (this.syncLock)
				{
					foreach (KeyValuePair<Guid, DateTime> pair in this.cacheEntryExpirations)
					{
						if (pair.Value <= DateTime.Now)
							idsToRemove.Add(pair.Key);
					}
				}

				foreach (Guid id in idsToRemove)
				{
					this.RemoveListItemTable(id);
				}
			}
		}

		/// <summary>
		/// Start blocks its own thread, so Stop has to be called from a different one.
		/// </summary>
		public void Stop()
		{
			this.stopHandle.Set();
		}

		public void AddListItemTable(Guid backupSetGuid, ListItemRemappingTable listItemTable)
		{
			lock (this.syncLock)
			{
				// Adding a guid that is already present replaces the table and resets its expiry
				// to 30 minutes from now.
				this.listItemTables[backupSetGuid] = listItemTable;

				this.cacheEntryExpirations[backupSetGuid] = DateTime.Now.AddMinutes(30.0);
			}
		}

		public ListItemRemappingTable GetListItemTable(Guid backupSetGuid)
		{
			ListItemRemappingTable result = null;

			lock (this.syncLock)
			{
				if (this.listItemTables.ContainsKey(backupSetGuid))
				{
					// The lock is re-entrant, so calling RemoveListItemTable here while syncLock
					// is held does not deadlock. A second call for the same guid returns null.
					result = this.listItemTables[backupSetGuid];

					// Remove the item from the cache after we have retrieved it
					this.RemoveListItemTable(backupSetGuid);
				}
			}

			return result;
		}

		public void RemoveListItemTable(Guid backupSetGuid)
		{
			lock (this.syncLock)
			{
				// Removing a guid that is not present does nothing.
				if (this.listItemTables.ContainsKey(backupSetGuid))
					this.listItemTables.Remove(backupSetGuid);

				if (this.cacheEntryExpirations.ContainsKey(backupSetGuid))
					this.cacheEntryExpirations.Remove(backupSetGuid);
			}
		}
	}
}
