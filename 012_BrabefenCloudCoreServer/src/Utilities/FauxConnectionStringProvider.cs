/*
 * Returns the connection string given at construction, without reading configuration. A null or
 * empty value is returned as given.
 */
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	public class FauxConnectionStringProvider : IConnectionStringProvider
	{
		private string _connectionString;

		public FauxConnectionStringProvider(string connectionString)
		{
			_connectionString = connectionString;
		}
		public string GetConnectionString()
		{
			return _connectionString;
		}
	}
}
