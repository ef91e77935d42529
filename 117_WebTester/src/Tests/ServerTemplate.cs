namespace Web_Tester.Tests {
	/// <summary>
	/// Template IDs of server lists, as the ServerTemplate attribute of a List element gives them.
	/// </summary>
	public enum ServerTemplate {
		InvalidType = -1,
		GenericList = 100,
		DocumentLibrary = 101,
		Survey = 102,
		Links = 103,
		Announcements = 104,
		Contacts = 105,
		Events = 106,
		Tasks = 107,
		DiscussionBoard = 108,
		PictureLibrary = 109,
		XMLForm = 115,
		WebPageLibrary = 119,
		PublishingPages = 850
	}
}
