using System;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
	/// <summary>
	/// Tells whether the type of an object carries an attribute, e.g. whether a field value is [Serializable]
	/// and so can be stored in a catalog as it is.
	/// </summary>
	internal static class AttributeHelper
	{
		internal static bool IsDefined<T>(object value) where T : Attribute
		{
			if (value == null)
			{
				return false;
			}

			Type type = value.GetType();

			// [Serializable] is a pseudo-attribute: the type's flag is what the runtime goes by.
			return typeof(T) == typeof(SerializableAttribute) ? type.IsSerializable : type.IsDefined(typeof(T), true);
		}
	}
}
