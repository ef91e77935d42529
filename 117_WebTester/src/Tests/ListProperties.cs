/*
 * Holds the settings of one server list and converts them to and from a List XML element. FromXML
 * builds an instance from an attribute-bearing node and fills a default for every missing
 * attribute. ToXML emits a fresh List element whose attribute names come from the shared XmlNames
 * constants. Dates, root folder, default view, base type, security levels and delete permission
 * have no public setter, so they change only through FromXML or the copy made by Clone. Base type
 * and security levels are stored as raw integers and cast to ListType, WriteSecurityType and
 * ReadSecurityType only when read, so values outside those enums pass through unchanged.
 */
using System;
using System.Xml;

namespace Web_Tester.Tests {
	public class ListProperties {
		/// <summary>
		/// Attribute names shared by ToXML and FromXML. The string values, not the constant names,
		/// are what appear in the XML, so RequireCheckOut maps to RequireCheckout and AllowDelete
		/// to AllowDeletion.
		/// </summary>
		private class XmlNames {
			public const string AllowMultiResponses = "AllowMultiResponses";
			public const string Created = "Created";
			public const string DefaultViewUrl = "DefaultViewUrl";
			public const string Description = "Description";
			public const string Direction = "Direction";
			public const string RequireCheckOut = "RequireCheckout";
			public const string EnableAttachments = "EnableAttachments";
			public const string EnableModeration = "EnableModeration";
			public const string EnableVersioning = "EnableVersioning";
			public const string EnableMinorVersion = "EnableMinorVersion";
			public const string Hidden = "Hidden";
			public const string ID= "ID";
			public const string Modified = "Modified";
			public const string MultipleDataList = "MultipleDataList";
			public const string Ordered = "Ordered";
			public const string ShowUser = "ShowUser";
			public const string Title = "Title";
			public const string Version = "Version";
			public const string ServerTemplate = "ServerTemplate";
			public const string BaseType = "BaseType";
			public const string RootFolder = "RootFolder";
			public const string WriteSecurity = "WriteSecurity";
			public const string ReadSecurity = "ReadSecurity";
			public const string AllowDelete = "AllowDeletion";
		}

		private bool m_bAllowMultiResponses = false;
		private bool m_bEnableModeration = false;
		private bool m_bHidden = false;
		private bool m_bMultipleDataList = false;
		private bool m_bOrdered = false;
		private bool m_bShowUser = false;
		/// <summary>
		/// Stays at the enum's zero value until FromXML parses a ServerTemplate attribute or the
		/// setter assigns one.
		/// </summary>
		private ServerTemplate m_serverTemplate;
		private bool m_bRequireCheckOut = false;
		private bool m_bEnableVersioning = false;
		private bool m_bEnableMinorVersion = false;
		private bool m_bEnableAttachments = false;

		private string m_sTitle = "";
		private string m_sDescription = "";
		private string m_sGuid = "";
		private string m_sVersion = "";
		private string m_sDirection = "";

		/// <summary>
		/// Defaults to true, unlike the other flags. FromXML keeps true when AllowDeletion is
		/// missing or fails to parse.
		/// </summary>
		private bool m_bAllowDelete = true;

		private string m_sRootFolder = "";
		private string m_sDefaultViewUrl = "";

		/// <summary>
		/// -1 marks a value not yet read and is not a member of any of the three enums. Until
		/// FromXML sets a parsed number, BaseType returns an undefined ListType and ToXML writes
		/// "-1".
		/// </summary>
		private int m_iListType = -1;
		private int m_iWriteSecurityType = -1;
		private int m_iReadSecurityType = -1;

		/// <summary>
		/// Zero ticks, the same value as DateTime.MinValue. It stays so when the Created or
		/// Modified attribute is missing or not in the expected format.
		/// </summary>
		private DateTime m_dateCreated = new DateTime(0);
		private DateTime m_dateModified = new DateTime(0);

		/// <summary>
		/// Leaves every other setting at its field default. FromXML calls it with two empty
		/// strings.
		/// </summary>
		public ListProperties(string strTitle, string strDescription) {
			m_sTitle = strTitle;m_sDescription = strDescription;
		}

		/// <summary>
		/// Copy constructor behind Clone. It reads the source through its public properties and
		/// casts the enum-typed ones back to int, so undefined integers such as -1 survive the
		/// copy.
		/// </summary>
		private ListProperties(ListProperties list_props) {
			this.m_sTitle = list_props.Title;
			this.m_sDescription = list_props.Description;
			this.m_sGuid = list_props.GUID;
			this.m_sVersion = list_props.Version;
			this.m_sDirection = list_props.Direction;
			this.m_bAllowMultiResponses = list_props.AllowMultiResponses;
			this.m_bEnableModeration = list_props.EnableModeration;
			this.m_bHidden = list_props.Hidden;
			this.m_bMultipleDataList = list_props.MultipleDataList;
			this.m_bOrdered = list_props.Ordered;
			this.m_bShowUser = list_props.ShowUser;
			this.m_sRootFolder = list_props.RootFolder;
			this.m_sDefaultViewUrl = list_props.DefaultViewUrl;
			this.m_bAllowDelete = list_props.AllowDelete;
			this.m_iListType = (int)list_props.BaseType;
			this.m_serverTemplate = list_props.ServerTemplate;
			this.m_iWriteSecurityType = (int)list_props.WriteSecurity;
			this.m_iReadSecurityType = (int)list_props.ReadSecurity;
			this.m_bRequireCheckOut = list_props.RequireCheckOut;
			this.m_bEnableVersioning = list_props.EnableVersioning;
			this.m_bEnableMinorVersion = list_props.EnableMinorVersioning;
			this.m_bEnableAttachments = list_props.EnableAttachments;
			this.m_dateCreated = list_props.DateCreated;
			this.m_dateModified = list_props.DateModified;
		}
		public string Title {
			get {return m_sTitle;}
			set {m_sTitle = value;}
		}
		public string Description {
			get {return m_sDescription;}
			set {m_sDescription = value;}
		}
		public string GUID {
			get {return m_sGuid;}
			set {m_sGuid = value;}
		}
		public string Version {
			get {return m_sVersion;}
			set {m_sVersion = value;}
		}
		public bool RequireCheckOut {
			get {return m_bRequireCheckOut;}
			set {m_bRequireCheckOut = value;}
		}
		public bool EnableVersioning {
			get {return m_bEnableVersioning;}
			set {m_bEnableVersioning = value;}
		} 
		public bool EnableMinorVersioning {
			get {return m_bEnableMinorVersion;}
			set {m_bEnableMinorVersion = value;}
		}
		public bool EnableAttachments {
			get {return m_bEnableAttachments;}
			set {m_bEnableAttachments = value;}
		}
		public bool AllowMultiResponses {
			get {return m_bAllowMultiResponses;}
			set {m_bAllowMultiResponses = value;}
		}
		/// <summary>
		/// Has no setter. Only FromXML fills it, from the DefaultViewUrl attribute.
		/// </summary>
		public string DefaultViewUrl {
			get {return m_sDefaultViewUrl;}
		}
		public string Direction {
			get {return m_sDirection;}
			set {m_sDirection = value;}
		}
		public bool EnableModeration {
			get {return m_bEnableModeration;}
			set {m_bEnableModeration = value;}
		}
		public bool MultipleDataList {
			get {return m_bMultipleDataList;}
			set {m_bMultipleDataList = value;}
		}
		public bool Ordered {
			get {return m_bOrdered;}
			set {m_bOrdered = value;}
		}
		public bool ShowUser {
			get {return m_bShowUser;}
			set {m_bShowUser = value;}
		}
		public bool Hidden {
			get {return m_bHidden;}
			set {m_bHidden = value;}
		}
		/// <summary>
		/// DateCreated and DateModified have no setters; their values come from FromXML or from the
		/// copy made by Clone.
		/// </summary>
		public DateTime DateCreated {
			get {return m_dateCreated;}
		}
		public DateTime DateModified {
			get {return m_dateModified;}
		}
		public string RootFolder {
			get { return m_sRootFolder;}
		}
		/// <summary>
		/// Returns a separate instance filled by the private copy constructor, so changing the
		/// copy's settable properties does not alter the original.
		/// </summary>
		public ListProperties Clone() {
			return new ListProperties(this);
		}
		public ServerTemplate ServerTemplate {
			get { return m_serverTemplate;}
			set { m_serverTemplate = value;}
		}
		/// <summary>
		/// Casts the stored integer without checking. A BaseType attribute of 4 reads as Surveys,
		/// while 9 yields an unnamed ListType value.
		/// </summary>
		public ListType BaseType {
			get { return (ListType)m_iListType;}
		}
		public WriteSecurityType WriteSecurity {
			get { return (WriteSecurityType)m_iWriteSecurityType;}
		}
		public ReadSecurityType ReadSecurity {
			get { return (ReadSecurityType)m_iReadSecurityType;}
		}
		public bool AllowDelete {
			get { return m_bAllowDelete;}
		}

		/// <summary>
		/// Builds a detached List element in a new XmlDocument on each call. The node is not
		/// appended to that document, so a caller placing it into another document must import it
		/// first. Booleans are written with bool.ToString, giving True or False, which
		/// Boolean.Parse in FromXML reads back.
		/// </summary>
		public XmlNode ToXML() {
			XmlDocument xd = new XmlDocument();
			XmlNode node = xd.CreateNode(XmlNodeType.Element, "List", "");

			XmlAttribute allowMultiResAttr = xd.CreateAttribute(XmlNames.AllowMultiResponses);
			allowMultiResAttr.Value =  m_bAllowMultiResponses.ToString();
			node.Attributes.Append(allowMultiResAttr);

			XmlAttribute descAttr = xd.CreateAttribute(XmlNames.Description);
			descAttr.Value = m_sDescription;
			node.Attributes.Append(descAttr);

			XmlAttribute directAttr = xd.CreateAttribute(XmlNames.Direction);
			directAttr.Value = m_sDirection;
			node.Attributes.Append(directAttr);

			XmlAttribute attachAttr;
			XmlAttribute moderateAttr;
			XmlAttribute versionAttr;
			XmlAttribute minorAttr;

			// Surveys (base type 4) leave out the attachment, moderation and versioning
			// attributes. Any other value, including the default -1, writes all four.
			if (this.BaseType != ListType.Surveys) {
				attachAttr = xd.CreateAttribute(XmlNames.EnableAttachments);
				attachAttr.Value = m_bEnableAttachments.ToString();
				node.Attributes.Append(attachAttr);

				moderateAttr = xd.CreateAttribute(XmlNames.EnableModeration);
				moderateAttr.Value = m_bEnableModeration.ToString();
				node.Attributes.Append(moderateAttr);

				versionAttr = xd.CreateAttribute(XmlNames.EnableVersioning);
				versionAttr.Value = m_bEnableVersioning.ToString();
				node.Attributes.Append(versionAttr);

				minorAttr = xd.CreateAttribute(XmlNames.EnableMinorVersion);
				minorAttr.Value = m_bEnableMinorVersion.ToString();
				node.Attributes.Append(minorAttr);
			}

			XmlAttribute hiddenAttr = xd.CreateAttribute(XmlNames.Hidden);
			hiddenAttr.Value = m_bHidden.ToString();
			node.Attributes.Append(hiddenAttr);

			XmlAttribute showUserAttr = xd.CreateAttribute(XmlNames.ShowUser);
			showUserAttr.Value = m_bShowUser.ToString();
			node.Attributes.Append(showUserAttr);

			XmlAttribute titleAttr = xd.CreateAttribute(XmlNames.Title);
			titleAttr.Value = m_sTitle;
			node.Attributes.Append(titleAttr);

			XmlAttribute stAttr = xd.CreateAttribute(XmlNames.ServerTemplate);
			// Written as the enum member name, whereas base type and security levels below are
			// written as integers. FromXML accepts either form for ServerTemplate because
			// Enum.Parse takes names or numbers.
			stAttr.Value = m_serverTemplate.ToString();
			node.Attributes.Append(stAttr);

			XmlAttribute bStAttr = xd.CreateAttribute(XmlNames.BaseType);
			bStAttr.Value = m_iListType.ToString();
			node.Attributes.Append(bStAttr);

			XmlAttribute multidataAttr = xd.CreateAttribute(XmlNames.MultipleDataList);
			multidataAttr.Value = m_bMultipleDataList.ToString();
			node.Attributes.Append(multidataAttr);

			XmlAttribute wsAttr = xd.CreateAttribute(XmlNames.WriteSecurity);
			wsAttr.Value = m_iWriteSecurityType.ToString();
			node.Attributes.Append(wsAttr);
		
			XmlAttribute rsAttr = xd.CreateAttribute(XmlNames.ReadSecurity);
			rsAttr.Value = m_iReadSecurityType.ToString();
			node.Attributes.Append(rsAttr);

			XmlAttribute adAttr =xd.CreateAttribute(XmlNames.AllowDelete);
			adAttr.Value =  m_bAllowDelete.ToString();
			node.Attributes.Append(adAttr);

			return node;
		}

		/// <summary>
		/// Reads each attribute by name and falls back to a default when it is absent. nodeList
		/// must belong to a document, because OwnerDocument is dereferenced.
		/// </summary>
		public static ListProperties FromXML(XmlNode nodeList) {
			ListProperties list = new ListProperties("", "");

			XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nodeList.OwnerDocument.NameTable);
			namespaceManager.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");

			// Boolean.Parse is unguarded here, and for every flag attribute down to ShowUser. A
			// present value that is not true or false, in any casing, throws FormatException out
			// of FromXML.
			XmlAttribute allowMultiResAttr = nodeList.Attributes[XmlNames.AllowMultiResponses];
			list.AllowMultiResponses = (allowMultiResAttr != null)?Boolean.Parse(allowMultiResAttr.Value):false;

			XmlAttribute defaultViewUrlAttr = nodeList.Attributes[XmlNames.DefaultViewUrl];
			// Written straight to the field because DefaultViewUrl has no setter. RootFolder below
			// is handled the same way.
			list.m_sDefaultViewUrl = (defaultViewUrlAttr != null)?defaultViewUrlAttr.Value:"";

			XmlAttribute descAttr = nodeList.Attributes[XmlNames.Description];
			list.Description = (descAttr != null)?descAttr.Value:"";

			XmlAttribute directAttr = nodeList.Attributes[XmlNames.Direction];
			list.Direction = (directAttr != null)?directAttr.Value:"";

			XmlAttribute checkOutAttr = nodeList.Attributes[XmlNames.RequireCheckOut];
			list.RequireCheckOut = (checkOutAttr != null)?Boolean.Parse(checkOutAttr.Value):false;

			XmlAttribute attachAttr = nodeList.Attributes[XmlNames.EnableAttachments];
			list.EnableAttachments = (attachAttr != null)?Boolean.Parse(attachAttr.Value):false;

			XmlAttribute moderateAttr = nodeList.Attributes[XmlNames.EnableModeration];
			list.EnableModeration = (moderateAttr != null)?Boolean.Parse(moderateAttr.Value):false;

			XmlAttribute versionAttr = nodeList.Attributes[XmlNames.EnableVersioning];
			list.EnableVersioning = (versionAttr != null)?Boolean.Parse(versionAttr.Value):false;

			XmlAttribute minorAttr = nodeList.Attributes[XmlNames.EnableMinorVersion];
			list.EnableMinorVersioning = (minorAttr != null)?Boolean.Parse(minorAttr.Value):false;

			XmlAttribute hiddenAttr = nodeList.Attributes[XmlNames.Hidden];
			list.Hidden = (hiddenAttr != null)?Boolean.Parse(hiddenAttr.Value):false;
			
			XmlAttribute idAttr = nodeList.Attributes[XmlNames.ID];
			// Strips leading and trailing braces, so an ID of {A1B2} becomes A1B2. An empty string
			// is stored when ID is absent.
			list.GUID = (idAttr != null)?idAttr.Value.Trim("{}".ToCharArray()):"";

			XmlAttribute orderedAttr = nodeList.Attributes[XmlNames.Ordered];
			list.Ordered = (orderedAttr != null)?Boolean.Parse(orderedAttr.Value):false;

			XmlAttribute multidataAttr = nodeList.Attributes[XmlNames.MultipleDataList];
			list.MultipleDataList = (multidataAttr != null)?Boolean.Parse(multidataAttr.Value):false; 
			
			XmlAttribute rootFolderAttr = nodeList.Attributes[XmlNames.RootFolder];
			list.m_sRootFolder = (rootFolderAttr != null)?rootFolderAttr.Value:"";

			XmlAttribute showUserAttr = nodeList.Attributes[XmlNames.ShowUser];
			list.ShowUser = (showUserAttr != null)?Boolean.Parse(showUserAttr.Value):false;

			XmlAttribute titleAttr = nodeList.Attributes[XmlNames.Title];
			list.Title = (titleAttr != null)?titleAttr.Value:"";

			XmlAttribute versionAttr2 = nodeList.Attributes[XmlNames.Version];
			list.Version = (versionAttr2 != null)?versionAttr2.Value:"";

			XmlAttribute createdAttr = nodeList.Attributes[XmlNames.Created];
			if (createdAttr != null) {
				try {
					// Parsed with the invariant culture in exactly the form yyyyMMdd HH:mm:ss:
					// eight date digits, a space and a 24-hour time. Any other form is swallowed
					// by the empty catch, and the date keeps zero ticks.
					list.m_dateCreated = DateTime.ParseExact(createdAttr.Value, "yyyyMMdd HH:mm:ss", new System.Globalization.CultureInfo(""));
				} catch{}
			}
			XmlAttribute modifiedAttr = nodeList.Attributes[XmlNames.Modified];
			if (modifiedAttr != null) {
				try {
					list.m_dateModified = DateTime.ParseExact(modifiedAttr.Value, "yyyyMMdd HH:mm:ss", new System.Globalization.CultureInfo(""));
				} catch{}
			}
			XmlAttribute serverTemplateAttr = nodeList.Attributes[XmlNames.ServerTemplate];
			if (serverTemplateAttr != null) {
				try {
					// The parse ignores case. An unknown name leaves the template at its zero
					// value rather than failing the whole read.
					list.m_serverTemplate = (ServerTemplate) Enum.Parse(typeof (ServerTemplate), serverTemplateAttr.Value, true);
				} catch{}
			}
			XmlAttribute baseTypeAttr = nodeList.Attributes[XmlNames.BaseType];
			if (baseTypeAttr != null) {
				try {
					// int.Parse accepts any integer, so "5" stores 5 (IssuesList) and "9" stores 9
					// even though no ListType has that value. Non-numeric text keeps -1.
					list.m_iListType = int.Parse(baseTypeAttr.Value);
				} catch{}
			}
			XmlAttribute writeAttr = nodeList.Attributes[XmlNames.WriteSecurity];
			if (writeAttr != null) {
				try {
					// A WriteSecurity of 2 reads back through the WriteSecurity getter as EditOwn.
					// ReadSecurity below works the same way, with 1 for ReadAll and 2 for ReadOwn.
					list.m_iWriteSecurityType = int.Parse(writeAttr.Value);
				} catch{}
			}
			XmlAttribute readAttr = nodeList.Attributes[XmlNames.ReadSecurity];
			if (readAttr != null) {
				try {
					list.m_iReadSecurityType = int.Parse(readAttr.Value);
				} catch{}
			}
			XmlAttribute allowDeleteAttr = nodeList.Attributes[XmlNames.AllowDelete];
			if (allowDeleteAttr != null) {
				try {
					// Guarded, unlike the earlier flags, so a malformed AllowDeletion value keeps
					// the default true.
					list.m_bAllowDelete =  Boolean.Parse(allowDeleteAttr.Value);
				} catch{}
			}
			return list;
		}
	}
	
	/// <summary>
	/// These integer values are the numbers carried in the BaseType attribute. ToXML compares
	/// against Surveys to decide which attributes to write.
	/// </summary>
	public enum ListType {
		CustomList = 0,
		DocumentLibrary = 1,
		NotUsed = 2,
		DiscussionForum = 3,
		Surveys = 4,
		IssuesList = 5,
		NoList = 6
	}
	
	/// <summary>
	/// Numbers come from the WriteSecurity attribute and are written back as integers by ToXML.
	/// </summary>
	public enum WriteSecurityType {
		EditAll = 1,
		EditOwn = 2,
		EditNone = 4
	}
	
	public enum ReadSecurityType {
		ReadAll = 1,
		ReadOwn = 2
	}

}
