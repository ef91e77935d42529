using System;

namespace Brabefen.Cloud.Core.Server
{
	/// <summary>
	/// A structure containing all of the options which can be passed into the Query method in IPlatformQuery
	/// These are referenced via constant names, and not the actual string value. This is for consistency in
	/// defining a query option. It's bad practice to pass these in as strings (hence why the option isn't named 'Option').
	/// You should use the built in types, and get the string value from them
	/// </summary>
	public struct PlatformQueryOptions
	{
		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String ItemName = "ItemName";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String CreatedAt = "CreatedAt";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String ModifiedAt = "ModifiedAt";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String Size = "Size";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String CreatedBy = "CreatedBy";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String ModifiedBy = "ModifiedBy";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String ItemType = "ItemType";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String FileExt = "FileExt";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String Trashed = "Trashed";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String Title = "Title";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String Type = "type";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String ContainerId = "ContainerId";

		/// <summary>
		/// A query option that can be passed into the IPlatformQuery's Query method
		/// </summary>
		public const String Id = "ID";
	}
}
