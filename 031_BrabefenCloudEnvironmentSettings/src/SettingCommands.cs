namespace Brabefen.Cloud.EnvironmentSettings
{
	/// <summary>The body of a request that adds a setting.</summary>
	public class CreateSettingCommand
	{
		public CreateSettingCommand(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }

		public string Value { get; set; }
	}

	/// <summary>The body of a request that changes a setting's value.</summary>
	public class UpdateSettingCommand
	{
		public UpdateSettingCommand(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }

		public string Value { get; set; }
	}
}
