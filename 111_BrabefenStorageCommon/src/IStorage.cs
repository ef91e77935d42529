using System.Collections.Generic;
using System.IO;

namespace Brabefen.StorageCommon
{
	/// <summary>
	/// Specific enumerator for all known connection values states.
	/// </summary>
	public enum ConnectionStatus
	{
		None,		//	It might be the aftermath of the interface instantiation and before connect won't be executed
		Connected,	//	The object is connected to the storage provider
		Fail,		//	The connection has failed
		Closed,		//	The connection has been closed
	}

	/// <summary>
	/// This interface represents the storage.
	/// </summary>
    public interface IStorage
	{
		void Connect(IConnectionData connectionData);
		void Close();
        void Save(string folder, string name, byte[] file);
        void Save(string folder, string name, Stream file);
		byte[] Get(string folder, string name);
        Stream GetStream(string folder, string name, Stream stream =null );
		bool Exists(string folder, string name);
		bool DirectoryExists(string folder);
		bool Delete(string folder, string name);
		void DeleteDirectory(string directoryFullPath);
		bool IsConnected { get; }
        Stream OpenForWrite(string folder, string fileName);
        Stream OpenForRead(string folder, string fileName);
        List<string> GetSubdirectories(string directoryPath);
        List<string> GetFilesInDirectory(string directoryPath);
    }
}
