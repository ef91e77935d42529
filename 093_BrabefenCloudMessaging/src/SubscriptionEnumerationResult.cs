using System;

namespace Brabefen.Cloud.Messaging
{
    /// <summary>
    /// The result of enumerating a subscription
    /// </summary>
	public class SubscriptionEnumerationResult : ISubscriptionDescriptor
    {
        private string _type;

        private string _name;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
		public SubscriptionEnumerationResult(string name, string typeName, string tenant, string filterExpression)
        {
            Tenant = tenant;
            Name = name;
            FilterExpression = filterExpression;
            _type = typeName;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
		public SubscriptionEnumerationResult(string name, Type type, string tenant, string filterExpression)
        {
            Tenant = tenant;
            Name = name;
            FilterExpression = filterExpression;
            _type = type.Name.ToLowerInvariant();
        }

        /// <summary>
        /// The type of Contract for this Subscription.
        /// </summary>
        public string MessageTypeName { get { return _type; } }

        /// <summary>
        /// The unique identifier of the subscription, and first part for filtering. 
        /// </summary>
        /// <remarks>
        /// In solr land, filter expressions are translated into filter queries ("fq"s) and more then one
        /// can be executed independently. This gives us an easy way to independently filter on the tenancy 
        /// as well as the subscriber name.
        /// </remarks>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value?.ToLowerInvariant();
            }
        }

        /// <summary>
        /// The partitioned area for respective tenants to receive messages. 
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// A search query that should be executed to filter messages. 
        /// </summary>
        /// <remarks>
        /// In solr land, filter expressions are translated into filter queries and more then one
        /// can be executed independently. 
        ///
        /// If provided, ensure solr has taken any phonetics/filtering into account that the data model
        /// might "lose" during storage, specifically around sanatization.
        /// </remarks>
        public string FilterExpression { get; set; }
    }
}
