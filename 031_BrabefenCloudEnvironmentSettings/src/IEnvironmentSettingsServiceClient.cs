/*
 * Declares an asynchronous contract for reading, creating, updating and removing named settings.
 * Each operation is paired with an overload that also takes a CancellationToken. Writes return the
 * resulting ISetting, and removal returns a bare Task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.EnvironmentSettings
{
	public interface IEnvironmentSettingsServiceClient
	{
		/// <summary>
		/// Only the read methods take a useCache flag, and it defaults to true, so callers who omit
		/// it get true.
		/// </summary>
		Task<ISetting> GetSettingByNameAsync(string name, bool useCache = true);
		Task<ISetting> GetSettingByNameAsync(string name, CancellationToken cancellationToken, bool useCache = true);
		Task<IEnumerable<ISetting>> GetAllSettingsAsync(bool useCache = true);
		Task<IEnumerable<ISetting>> GetAllSettingsAsync(CancellationToken cancellationToken, bool useCache = true);

		Task<ISetting> UpdateSettingAsync(UpdateSettingCommand command);
		Task<ISetting> UpdateSettingAsync(UpdateSettingCommand command, CancellationToken cancellationToken);

		Task<ISetting> AddSettingAsync(CreateSettingCommand command);
		Task<ISetting> AddSettingAsync(CreateSettingCommand command, CancellationToken cancellationToken);

		Task RemoveSettingAsync(string name);
		Task RemoveSettingAsync(string name, CancellationToken cancellationToken);
	}
}
