namespace Brabefen.IO
{
	/// <summary>
	/// IconSize - Size values used for ResourceManager.GetIconById()
	/// </summary>
	public enum IconSize{Large, Small} 
}
