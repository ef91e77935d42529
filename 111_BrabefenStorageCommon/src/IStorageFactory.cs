namespace Brabefen.StorageCommon
{
	public interface IStorageFactory
	{
		/// <summary>
		/// Create the instance of the IStorage implementation. This is the instace that will periormed the actions on a 
		/// specifig storage
		/// </summary>
		/// <returns>the instance of the IStorage implementation that will performs the actions</returns>
		IStorage CreateInstance();
		
		/// <summary>
		/// Create the ConnectionData object of the instance of IStorage implementation.
		/// </summary>
		/// <param name="connectionString">Connection string</param>
		/// <returns>The ConnectionData of the instance of IStorage implementation.</returns>
		IConnectionData CreateConnectionData(string connectionString);

		/// <summary>
		/// Give the template of the connection string for this instance factory of the IStorage implementation
		/// </summary>
		string ConnectionStringTemplate { get; }
	}
}
