namespace Brabefen.StorageCommon
{
	/// <summary>
	/// The connection values of a storage, made by IStorageFactory.CreateConnectionData and passed to IStorage.Connect.
	/// </summary>
	public interface IConnectionData
	{
		string ConnectionString { get; }
	}
}
