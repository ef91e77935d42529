/*
 * Holds one page of reference-type resources plus a continuation token; the constructor calls
 * Reset, so a new instance starts with an empty list and empty token, not nulls.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
	public class CloudResources<T> : IContinuableList<T> where T : class
	{
		#region Members

		IList<T> _resources;
		string _continuationToken;
		#endregion Members

		#region Constructors
		public CloudResources()
		{
			Reset();
		}
		#endregion Constructors

		#region Properties
		[DataMember]
		public IList<T> Resources
		{
			get { return _resources; }

			// Stores the given list reference as is, so it may be null or shared with the caller.
			set { _resources = value; }
		}

		[DataMember]
		public string ContinuationToken
		{
			get { return _continuationToken; }
			set { _continuationToken = value; }
		}
		#endregion Properties
		public void Reset()
		{
			_resources = new List<T>();
			_continuationToken = string.Empty;
		}
	}
}
