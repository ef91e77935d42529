/*
 * Creates ISupplementalValue objects from a runtime type. Create builds one through its
 * parameterless constructor and then calls Initialize. FromDurableString calls Create first, so
 * InitializeFromDurableString always runs on an already initialized instance.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
	public abstract class SupplementalValueFactory
	{
		public static ISupplementalValue Create(Type t)
		{
			// Checks the type before Activator.CreateInstance is reached.
			Guard.TypeIsAssignableFromType(t, typeof(ISupplementalValue), "supplementalValueType");
			ISupplementalValue result = (ISupplementalValue)Activator.CreateInstance(t);
			result.Initialize();
			return result;
		}

		public static ISupplementalValue FromDurableString(Type t, string value)
		{
			Guard.TypeIsAssignableFromType(t, typeof(ISupplementalValue), "supplementalValueType");
			ISupplementalValue result = SupplementalValueFactory.Create(t);
			result.InitializeFromDurableString(value);
			return result;
		}
	}
}
