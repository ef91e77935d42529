/*
 * Exposes a setting through getters only: name, value, tenant, creation time and a nullable
 * last-modified time.
 */
using System;

namespace Brabefen.Cloud.EnvironmentSettings
{
	public interface ISetting
	{
		string Name { get; }
		string Value { get; }
		string Tenant { get; }
		DateTime Created { get; }
		DateTime? LastModified { get; }
	}
}
