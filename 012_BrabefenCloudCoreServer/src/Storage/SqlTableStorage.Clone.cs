using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Storage
{
	public partial class SqlTableStorage<T>
	{
		/// <summary>A copy of query options, so that an expansion can add its own where clause.</summary>
		private static IQueryOptions Clone(IQueryOptions source)
		{
			return FilterBuilder.QueryOptions(source);
		}
	}
}
