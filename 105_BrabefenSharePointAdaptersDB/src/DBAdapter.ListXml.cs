/*
 * Builds the List XML element that describes one SharePoint list, working from a row of the
 * content database's list data. It reads plain columns, bits of tp_Flags and entries in the
 * MetaInfo property bag. GetListXML always writes the identity, date and Hidden attributes. When
 * full XML is requested it also runs extra queries for permissions and document templates, then
 * writes the field schema and the view schema as raw child XML. The field schema passes through a
 * fixed chain of helpers that merge template fields, add display names and drop unwanted entries,
 * and the finished field node is then handed to the view step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Xml;
using Brabefen.SharePoint.Adapters.Enums;
using Brabefen.Utilities;
using System.Runtime.InteropServices;

namespace Brabefen.SharePoint.Adapters.DB
{
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Expert.IMigrationExpertReports
	{
		/// <summary>
		/// Writes one List element for dr and closes it before returning, so the writer must be at
		/// a point where an element may start. With bGetFullXML false only the summary attributes
		/// are written. Otherwise it adds settings attributes, then the Fields XML, then the Views
		/// XML, in that order.
		/// </summary>
		private void GetListXML(DataRow dr, XmlWriter xmlWriter, bool bGetFullXML)
		{
			int iTemplate = (int)dr["tp_ServerTemplate"];
			int iBaseType = (int)dr["tp_BaseType"];
			string strDirName = dr["DirName"].ToString();
			string featureID = null;
			bool hasUniquePermissions = false;
			// Stays -1 when tp_Flags is null or DBNull; -1 has every bit set, so such a list is
			// reported as Hidden.
			long flags = -1;
			
			xmlWriter.WriteStartElement("List");
			xmlWriter.WriteAttributeString("ID", dr["tp_ID"].ToString());
			xmlWriter.WriteAttributeString("Name", dr["LeafName"].ToString());
			xmlWriter.WriteAttributeString("Title", dr["tp_Title"].ToString());
			xmlWriter.WriteAttributeString("BaseTemplate", iTemplate.ToString());
			xmlWriter.WriteAttributeString("BaseType", iBaseType.ToString());
			xmlWriter.WriteAttributeString("DirName", strDirName);
			xmlWriter.WriteAttributeString("ItemCount", dr["tp_ItemCount"].ToString());
			DateTime dateCreated = (DateTime)dr["tp_Created"];
			// Created and Modified both go through Utils.MakeTrueUTCDateTime before
			// Utils.FormatDate, so the two attributes are written the same way.
			xmlWriter.WriteAttributeString("Created", Utils.FormatDate(Utils.MakeTrueUTCDateTime(dateCreated)));
			DateTime dateModified = (DateTime)dr["tp_Modified"];
			xmlWriter.WriteAttributeString("Modified", Utils.FormatDate(Utils.MakeTrueUTCDateTime(dateModified)));
			if (SharePointVersion.IsSharePoint2007OrLater)
			{
				// featureID is passed on to AddBaseFields and AddBaseViews; on versions before
				// 2007 it stays null. An empty value is written as the all-zero Guid string.
				featureID = dr["tp_FeatureId"].ToString();
				xmlWriter.WriteAttributeString("FeatureId", !string.IsNullOrEmpty(featureID) ? featureID : Guid.Empty.ToString());
			}
		
			object tmp = dr["tp_Flags"];
			flags = (tmp == null || tmp == DBNull.Value ? -1 : Convert.ToInt64(tmp));

			// Bit 256 drives Hidden: flags 256 gives True, flags 0 gives False.
			xmlWriter.WriteAttributeString("Hidden", ((flags & 256L) > 0 ? "True" : "False"));

			if (bGetFullXML)
			{
				using (var currentConnection = new SqlConnection(ConnectionString))
				{
					if (SharePointVersion.IsSharePoint2007OrLater)
					{
						// A list counts as having its own scope when a Perms row's ScopeUrl equals
						// the root folder's DirName + '/' + LeafName.
						using (var command = GetSqlCommand("select p.ScopeId From Lists l, Docs d, Perms p Where l.tp_WebID = @WebID and l.tp_ID = @ListID and l.tp_RootFolder = d.Id and d.DirName + '/' +d.LeafName = p.ScopeUrl", currentConnection))
						{
							command.Parameters.Add(new SqlParameter("WebID", WebID));
							command.Parameters.Add(new SqlParameter("ListID", dr["tp_ID"].ToString()));
							using (var adapter = new SqlDataAdapter(command))
							{
								DataTable tblPerms = new DataTable("Perms");
								adapter.Fill(tblPerms);
								// Only exactly one matching scope row sets the value to True; zero
								// rows leave it False.
								hasUniquePermissions = (tblPerms.Rows.Count == 1);
							}
						}
					}
					else
					{
						// On 2003 the presence of any tp_Acl value, rather than a scope row, marks
						// unique permissions.
						hasUniquePermissions = !(dr["tp_Acl"].GetType() == typeof(DBNull));
					}

					xmlWriter.WriteAttributeString("HasUniquePermissions", hasUniquePermissions.ToString());
				}

				/* We do the following for all SP versions, because the tp_EmailAlias
				* column is sometimes present even in SP 2003 databases.	Please do not 
				* change this without testing with SP 2003!
				*/
				if (dr.Table.Columns.Contains("tp_EmailAlias"))
				{
					// The attribute is omitted when the alias is DBNull or an empty string.
					if (dr["tp_EmailAlias"] != DBNull.Value && dr["tp_EmailAlias"].ToString().Length > 0)
					{
						xmlWriter.WriteAttributeString("EmailAlias", dr["tp_EmailAlias"].ToString());
					}
				}

				// All remaining bit tests in full mode use this value, read again from tp_Flags.
				long listFlags = Convert.ToInt64(dr["tp_Flags"]);
				bool isBrowserEnabled = false;

				if (iBaseType == 1)
				{
					ListFlags lf = (ListFlags)Enum.Parse(typeof(ListFlags), Convert.ToString(listFlags));

					// On 2010 and later, a clear 2251799813685248 bit means Browser outright.
					// Otherwise bit 268435456 decides: set gives Browser, clear gives
					// PreferClient. isBrowserEnabled records the outcome for the page-library
					// check below.
					if (SharePointVersion.IsSharePoint2010OrLater && (listFlags & 2251799813685248L) <= 0)
					{
						xmlWriter.WriteAttributeString("BrowserEnabledDocuments", "Browser");
						isBrowserEnabled = true;
					}
					else
					{
						string tempStr = (listFlags & 268435456L) <= 0 ? "PreferClient" : "Browser";
						if (tempStr.Equals("Browser"))
						{
							isBrowserEnabled = true;
						}
						xmlWriter.WriteAttributeString("BrowserEnabledDocuments", tempStr);
					}
					if (SharePointVersion.IsSharePoint2010OrLater)
					{
						// Uses the same bit as the Browser test above: set gives True.
						xmlWriter.WriteAttributeString("DefaultItemOpenUseListSetting", ((listFlags & 2251799813685248L) > 0).ToString());
					}

					if (dr.Table.Columns.Contains("tp_SendToLocation"))
					{
						string tempStr = dr["tp_SendToLocation"].ToString();
						// The column holds "name|url". "A|B" writes name A and url B, and "A|"
						// writes only name A. A value with no pipe, or with the pipe as its first
						// character, writes both as empty strings.
						if (tempStr.IndexOf("|") > 0)
						{
							xmlWriter.WriteAttributeString("SendToLocationName", tempStr.Substring(0, tempStr.IndexOf("|")));
							if ((tempStr.IndexOf("|") + 1) <= (tempStr.Length - 1))
							{
								xmlWriter.WriteAttributeString("SendToLocationUrl", tempStr.Substring(tempStr.IndexOf("|") + 1));
							}
						}
						else
						{
							xmlWriter.WriteAttributeString("SendToLocationName", "");
							xmlWriter.WriteAttributeString("SendToLocationUrl", "");
						}
					}
					xmlWriter.WriteAttributeString("ForceCheckout", ((listFlags & 262144L) > 0).ToString());
					xmlWriter.WriteAttributeString("IsCatalog", ((listFlags & 16L) > 0).ToString());

					// Only server templates 101 and 115 get DocTemplateUrl, DocTemplateId and
					// BrowserActivatedTemplate.
					bool isPagesLibrary = (iTemplate == 101 || iTemplate == 115);
					if (isPagesLibrary && dr.Table.Columns.Contains("tp_Template"))
					{
						if (dr["tp_Template"] == DBNull.Value)
						{
							xmlWriter.WriteAttributeString("DocTemplateUrl", "");
						}
						else
						{
							// tp_Template holds a Docs Id, which is looked up on a separate
							// connection to build the template's path.
							string template = dr["tp_Template"].ToString();
							DataTable tblDocs = new DataTable();
							using (var docsCnn = new SqlConnection(ConnectionString))
							{
								using (var cmd = GetSqlCommand("SELECT DirName, LeafName FROM Docs where Id = @Template", docsCnn))
								{
									cmd.Parameters.Add(new SqlParameter("Template", template));
									using (SqlDataAdapter AdapterDocs = new SqlDataAdapter(cmd))
									{
										AdapterDocs.Fill(tblDocs);
									}
								}
							}
							// If the Id has no Docs row, neither DocTemplateUrl nor DocTemplateId
							// is written.
							if (tblDocs.Rows.Count > 0 )
							{
								if (tblDocs.Columns.Contains("DirName") && tblDocs.Columns.Contains("LeafName"))
								{
									string result = tblDocs.Rows[0]["DirName"].ToString() + '/' + tblDocs.Rows[0]["LeafName"].ToString();
									// Leading slashes are collapsed to one. DirName
									// "sites/x/Forms" with LeafName "t.aspx" gives
									// "/sites/x/Forms/t.aspx".
									result = '/' + result.TrimStart(new char[] { '/' });
									xmlWriter.WriteAttributeString("DocTemplateUrl", result);
									xmlWriter.WriteAttributeString("DocTemplateId", template); 
								}
							}
						}

						if (isBrowserEnabled) // Only write this for browser-based page libraries
						{
							xmlWriter.WriteAttributeString("BrowserActivatedTemplate", "true");
						}
					}
				}
				// NoCrawl is True when bit 34359738368 is set; it is written for every base type.
				xmlWriter.WriteAttributeString("NoCrawl", ((listFlags & 34359738368L) > 0).ToString());
				if (SharePointVersion.IsSharePoint2003)
				{
					// On 2003 only base type 1 can report folders. In every other case a clear
					// 536870912 bit means Folders is True.
					if (dr["tp_BaseType"].ToString() != "1")
					{
						xmlWriter.WriteAttributeString("Folders", false.ToString());
					}
					else
					{
						xmlWriter.WriteAttributeString("Folders", ((listFlags & 536870912L) <= 0).ToString());
					}

				}
				else
				{
					xmlWriter.WriteAttributeString("Folders", ((listFlags & 536870912L) <= 0).ToString());
					// Two bits map to three values. Neither 1048576 nor 2097152 set gives "0";
					// only 2097152 set gives "2"; 1048576 set gives "1" whatever 2097152 holds.
					xmlWriter.WriteAttributeString("DraftVersionVisibility", (((listFlags & 1048576L) == 0) && ((listFlags & 2097152L) == 0) ? "0" : (((listFlags & 1048576L) == 0) ? "2" : "1")));
				}
	
				xmlWriter.WriteAttributeString("Description", dr["tp_Description"].ToString());
				xmlWriter.WriteAttributeString("OnQuickLaunch", IsOnQuickLaunch(dr["tp_ID"].ToString()).ToString());

				// Convert.ToInt32 normalises the stored value before it is written as text.
				xmlWriter.WriteAttributeString("NextAvailableID", Convert.ToInt32(dr["tp_NextAvailableID"]).ToString());
				
				if (SharePointVersion.IsSharePoint2007OrLater)
				{
					xmlWriter.WriteAttributeString("ContentTypesEnabled", ((listFlags & 4194304L) > 0).ToString());
				}
				bool enableModeration = ((listFlags & 1024L) > 0);
				xmlWriter.WriteAttributeString("EnableModeration", enableModeration.ToString());
				// This bit is inverted: a clear 274877906944 bit writes True.
				xmlWriter.WriteAttributeString("EnableSyndication", ((listFlags & 274877906944L) <= 0).ToString());
				xmlWriter.WriteAttributeString("EnableAssignToEmail", ((listFlags & 64L) > 0).ToString());
				if (dr["MetaInfo"] != DBNull.Value)
				{
					// On 2010 and later MetaInfo is compressed, so it is read through
					// ExtractMetaInfoProperty instead of raw bytes.
					string metaInfo = ExtractMetaInfoProperty(dr);

					// Checks root first, then sender; if neither entry is found the folder mode
					// defaults to "subject".
					xmlWriter.WriteAttributeString("EmailAttachmentFolder", metaInfo.IndexOf("vti_emailattachmentfolders:SW|root") != -1 ? "root" : metaInfo.IndexOf("vti_emailattachmentfolders:SW|sender") != -1 ? "sender" : "subject");
					xmlWriter.WriteAttributeString("EmailOverWrite", (metaInfo.IndexOf("vti_emailoverwrite:IW|1") != -1 ? "1" : "0"));
					xmlWriter.WriteAttributeString("EmailSaveOriginal", (metaInfo.IndexOf("vti_emailsaveoriginal:IW|1") != -1 ? "1" : "0"));
					xmlWriter.WriteAttributeString("EmailSaveMeetings", (metaInfo.IndexOf("vti_emailsavemeetings:IW|1") != -1 ? "1" : "0"));
					xmlWriter.WriteAttributeString("EmailUseSecurity", (metaInfo.IndexOf("vti_emailusesecurity:IW|1") != -1 ? "1" : "0"));

					xmlWriter.WriteAttributeString("RssLimitDescriptionLength", (metaInfo.IndexOf("vti_rss_LimitDescriptionLength:IW|1") > 0 ? "1" : "0"));
					if (metaInfo.IndexOf("vti_rss_ChannelTitle:SW|") > 0)
					{
							// Each RSS value is the text between its key and the next CRLF.
							// "vti_rss_ItemLimit:IW|25\r\n" yields "25".
							string S1 = metaInfo.Substring(metaInfo.IndexOf("vti_rss_ChannelTitle:SW|") + "vti_rss_ChannelTitle:SW|".Length);
							xmlWriter.WriteAttributeString("RssChannelTitle", S1.Substring(0, S1.IndexOf("\r\n")));
					}
					if (metaInfo.IndexOf("vti_rss_ChannelDescription:SW|") > 0)
					{
							string S2 = metaInfo.Substring(metaInfo.IndexOf("vti_rss_ChannelDescription:SW|") + "vti_rss_ChannelDescription:SW|".Length);
							xmlWriter.WriteAttributeString("RssChannelDescription", S2.Substring(0, S2.IndexOf("\r\n")));
					}
					if (metaInfo.IndexOf("vti_rss_ChannelImageUrl:SW|") > 0)
					{
							string S3 = metaInfo.Substring(metaInfo.IndexOf("vti_rss_ChannelImageUrl:SW|") + "vti_rss_ChannelImageUrl:SW|".Length);
							xmlWriter.WriteAttributeString("RssChannelImageUrl", S3.Substring(0, S3.IndexOf("\r\n")));
					}
					if (metaInfo.IndexOf("vti_rss_ItemLimit:IW|") > 0)
					{
							string S4 = metaInfo.Substring(metaInfo.IndexOf("vti_rss_ItemLimit:IW|") + "vti_rss_ItemLimit:IW|".Length);
							xmlWriter.WriteAttributeString("RssItemLimit", S4.Substring(0, S4.IndexOf("\r\n")));
					}
					if (metaInfo.IndexOf("vti_rss_DayLimit:IW|") > 0)
					{
							string S5 = metaInfo.Substring(metaInfo.IndexOf("vti_rss_DayLimit:IW|") + "vti_rss_DayLimit:IW|".Length);
							xmlWriter.WriteAttributeString("RssDayLimit", S5.Substring(0, S5.IndexOf("\r\n")));
					}
					if (dr["tp_BaseType"].ToString() == "1")
					{
							xmlWriter.WriteAttributeString("RssDocumentAsEnclosure", (metaInfo.IndexOf("vti_rss_DocumentAsEnclosure:IW|1") > 0 ? "1" : "0"));
							xmlWriter.WriteAttributeString("RssDocumentAsLink", (metaInfo.IndexOf("vti_rss_DocumentAsLink:IW|1") > 0 ? "1" : "0"));
					}
					// Record-declaration attributes come from the same MetaInfo text and are only
					// added on 2010 and later.
					AddListRecordDeclarationSettings(xmlWriter, metaInfo); }
				if (!SharePointVersion.IsSharePoint2003)
				{
					if (dr["WelcomePageUrl"] != null)
					{
						xmlWriter.WriteAttributeString("WelcomePage", dr["WelcomePageUrl"].ToString());
					}
				}

				// Base types 1 and 4 get no EnableAttachments attribute; for the others a clear
				// bit 8 means True.
				if (!(dr["tp_BaseType"].ToString() == "1") && !(dr["tp_BaseType"].ToString() == "4"))
				{
					xmlWriter.WriteAttributeString("EnableAttachments", ((listFlags & 8L) == 0).ToString());
				}

				// Bit 128 enables versioning. On 2003, base type 5 is reported as versioned
				// whatever the bit says.
				bool enableVersioning = ((listFlags & 128L) > 0 || (SharePointVersion.IsSharePoint2003 && iBaseType == 5));
				bool enableMinorVersions = ((listFlags & 524288L) > 0);
				xmlWriter.WriteAttributeString("EnableVersioning", (enableVersioning.ToString()));
				// The version limits below are written only when versioning is on.
				if (enableVersioning)
				{
					xmlWriter.WriteAttributeString("EnableMinorVersions", (enableVersioning ? enableMinorVersions.ToString() : false.ToString()));
					if (dr.Table.Columns.Contains("tp_MaxMajorVersionCount"))
					{
						// An empty column value is written as "0".
						xmlWriter.WriteAttributeString("MajorVersionLimit", (dr["tp_MaxMajorVersionCount"].ToString().Equals(string.Empty) ? "0" : dr["tp_MaxMajorVersionCount"].ToString()));
					}
					else
					{
						xmlWriter.WriteAttributeString("MajorVersionLimit", "0");
					}

					// With moderation on, the limit is written whenever the column exists. Without
					// moderation it is written only when minor versions are enabled.
					if (dr.Table.Columns.Contains("tp_MaxMajorwithMinorVersionCount") && Boolean.Parse(enableModeration.ToString()))
					{
						xmlWriter.WriteAttributeString("MajorWithMinorVersionsLimit", (dr["tp_MaxMajorwithMinorVersionCount"].ToString().Equals(string.Empty) ? "0" : dr["tp_MaxMajorwithMinorVersionCount"].ToString()));
					}
					else if (dr.Table.Columns.Contains("tp_MaxMajorwithMinorVersionCount"))
					{
						if (enableMinorVersions)
						{
							xmlWriter.WriteAttributeString("MajorWithMinorVersionsLimit", (dr["tp_MaxMajorwithMinorVersionCount"].ToString().Equals(string.Empty) ? "0" : dr["tp_MaxMajorwithMinorVersionCount"].ToString()));
						}
					}
				}
				// Read and write security are copied only when the column exists and holds a
				// value.
				if (dr.Table.Columns.Contains("tp_ReadSecurity") && dr["tp_ReadSecurity"] != DBNull.Value)
				{
					xmlWriter.WriteAttributeString("ReadSecurity", dr["tp_ReadSecurity"].ToString());
				}
				if (dr.Table.Columns.Contains("tp_WriteSecurity") && dr["tp_WriteSecurity"] != DBNull.Value)
				{
					xmlWriter.WriteAttributeString("WriteSecurity", dr["tp_WriteSecurity"].ToString());
				}

				xmlWriter.WriteAttributeString("AllowMultiResponses", ((listFlags & 2048L) > 0).ToString());
				xmlWriter.WriteAttributeString("ShowUser", ((listFlags & 4096L) > 0).ToString());

				bool bMultipleDataList = false;
				if ((listFlags & 32L) > 0)
				{
					bMultipleDataList = true;
				}
				xmlWriter.WriteAttributeString("MultipleDataList", bMultipleDataList.ToString());

				// On 2010 and later, template 600 lists with a non-empty tp_DataSource have that
				// XML parsed for four named Property values.
				if (SharePointVersion.IsSharePoint2010OrLater && iTemplate == 600 && dr["tp_DataSource"] != DBNull.Value && dr["tp_DataSource"].ToString().Length > 0)
				{
					string datasource = dr["tp_DataSource"].ToString();
					XmlDocument xmlDataSource = new XmlDocument();
					// A null resolver keeps the stored XML from loading any external DTD or
					// entity.
					xmlDataSource.XmlResolver = null;
					xmlDataSource.LoadXml(datasource);
					XmlNode dataSourceRoot = xmlDataSource.DocumentElement;

					XmlNode element;
					// Each Property is written only when the element and its Value attribute both
					// exist.
					element = dataSourceRoot.SelectSingleNode("./Property[@Name='LobSystemInstance']");
					if (element != null && element.Attributes["Value"] != null)
					{
						xmlWriter.WriteAttributeString("LobSystemInstance", element.Attributes["Value"].Value);
					}

					element = dataSourceRoot.SelectSingleNode("./Property[@Name='EntityNamespace']");
					if (element != null && element.Attributes["Value"] != null)
					{
						xmlWriter.WriteAttributeString("EntityNamespace", element.Attributes["Value"].Value);
					}
					
					element = dataSourceRoot.SelectSingleNode("./Property[@Name='Entity']");
					if (element != null && element.Attributes["Value"] != null)
					{
						xmlWriter.WriteAttributeString("Entity", element.Attributes["Value"].Value);
					}

					element = dataSourceRoot.SelectSingleNode("./Property[@Name='SpecificFinder']");
					if (element != null && element.Attributes["Value"] != null)
					{
						xmlWriter.WriteAttributeString("SpecificFinder", element.Attributes["Value"].Value);
					}
				}
				if (SharePointVersion.IsSharePoint2010OrLater)
				{
					// These three 2010 flags each write True when their bit is set.
					xmlWriter.WriteAttributeString("DisableGridEditing", ((listFlags & 9007199254740992L) > 0).ToString());
					xmlWriter.WriteAttributeString("NavigateForFormsPages", ((listFlags & 36028797018963968L) > 0).ToString());
					xmlWriter.WriteAttributeString("ExcludeFromOfflineClient", ((listFlags & 562949953421312L) > 0).ToString());
				}			
				
				// tp_Fields may be compressed bytes, which DecompressToXmlString turns back into
				// text, or a plain string.
				string strFields = dr["tp_Fields"] is byte[] ? DecompressToXmlString((byte[])dr["tp_Fields"]) : (dr["tp_Fields"].ToString());
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				// The stored value is a run of sibling elements, so it is wrapped in Fields to
				// give the document a single root.
				xmlDoc.LoadXml("<Fields>" + strFields + "</Fields>");
				
				// The order matters. AddBaseFields turns matching FieldRefs into full Fields
				// before RemoveRootFieldRefs drops the rest, and display names need those merged
				// Fields to be present.
				AddBaseFields(xmlDoc.FirstChild, iTemplate, iBaseType, featureID);
				if (iTemplate == 851)
					AddAssetLibraryOOBColumns(xmlDoc.FirstChild);
				AddDisplayNamesToFieldRefs(xmlDoc.FirstChild);
				AddListNamesToLookups(xmlDoc.FirstChild);
				RemoveRootFieldRefs(xmlDoc.FirstChild);
				RemoveDeletedFieldRefs(xmlDoc.FirstChild);
				// The SharePoint SOAP default namespace declaration is stripped from the text so
				// the fields carry no namespace in the output.
				xmlWriter.WriteRaw(xmlDoc.OuterXml.Replace(" xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"", ""));
				string strViews = GetViews(dr["tp_ID"].ToString());

				// The fields node is kept before LoadXml replaces the document's content with the
				// views, so AddInternalNamesToFieldRefs can still read the fields.
				XmlNode fieldElementNode = xmlDoc.FirstChild;
				xmlDoc.LoadXml(strViews);
				AddInternalNamesToFieldRefs(xmlDoc.FirstChild, fieldElementNode);

				// Ensures one slash at each joint. DirName "sites/a" with LeafName "Docs" gives
				// "/sites/a/Docs/".
				string viewURL = (strDirName.StartsWith("/") ? "" : "/") + strDirName;
				viewURL = viewURL + (viewURL.EndsWith("/") ? "" : "/") + dr["LeafName"].ToString() + "/";
				AddBaseViews(xmlDoc.FirstChild, iTemplate, viewURL, featureID);

				// The fields XML must already be written at this point, because the same
				// XmlDocument now holds the views.
				xmlWriter.WriteRaw(xmlDoc.OuterXml);
			}

			// Closes the List element in both summary and full mode.
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Returns MetaInfo as text. Before 2010 it is the UTF-8 decoding of the bytes. From 2010
		/// on it is a deflate stream after the first 14 bytes.
		/// </summary>
		private string ExtractMetaInfoProperty(DataRow dr)
		{
			string metaInfo = Encoding.UTF8.GetString((byte[])dr["MetaInfo"]);
			if (SharePointVersion.IsSharePoint2010OrLater)
			{
				byte[] metaInfoByteArray = (byte[])dr["MetaInfo"];
				// If decompression throws, the UTF-8 decoding computed above is returned instead.
				try
				{	using (MemoryStream interimStream = new MemoryStream(metaInfoByteArray, 14, metaInfoByteArray.Length - 14))
					{	using (DeflateStream metaInfoCompressed = new DeflateStream(interimStream, CompressionMode.Decompress))
						{	using (StreamReader metaInfoTr = new StreamReader(metaInfoCompressed))
							{	metaInfo = metaInfoTr.ReadToEnd(); }
						}
					}
				}
				catch (Exception) { }
			}
			return metaInfo;
		}

		/// <summary>
		/// Two Field definitions, AssetCategory as Text and _Status as a dropdown Choice, appended
		/// for template 851 lists.
		/// </summary>
		private static readonly string assetLibraryFields = @"<Field ID=""{6dec31d1-9f2a-4e65-902c-a8abf2a7ad39}"" Type=""Text"" Name=""AssetCategory"" DisplayName=""Category"" StaticName=""AssetCategory"" PrimaryPICustomer=""TRUE""></Field><Field ID=""{ba7c48b3-c0cb-4b5a-8c83-0037122f2037}"" Type=""Choice"" Name=""_Status"" DisplayName=""Status"" StaticName=""_Status"" PrimaryPICustomer=""TRUE"" Format=""Dropdown""><CHOICES><CHOICE>Draft</CHOICE><CHOICE>Scheduled</CHOICE><CHOICE>Pending Review</CHOICE><CHOICE>Approved</CHOICE><CHOICE>Archived</CHOICE></CHOICES></Field>";
		/// <summary>
		/// These per-version field sets are chosen in AddBaseFields by template number and
		/// SharePoint version.
		/// </summary>
		private static readonly string s2007AttendeesFields;
		private static readonly string s2010AttendeesFields;
		private static readonly string s2007AgendaFields;
		private static readonly string s2010AgendaFields;
		private static readonly string s2007DecisionFields;
		private static readonly string s2010DecisionFields;
		private static readonly string s2007ObjectivesFields;
		private static readonly string s2010ObjectivesFields;
		private static readonly string s2007ThingsToBringFields;
		private static readonly string s2010ThingsToBringFields;
		private static readonly string s2007DirectionsFields;
		private static readonly string s2010DirectionsFields;
		private static readonly string s2007Fields;
		private static readonly string s2010Fields;

		/// <summary>
		/// Parses assetLibraryFields into a node and merges it into the Fields element through
		/// AddFieldsToXML.
		/// </summary>
		private void AddAssetLibraryOOBColumns(XmlNode xmlFieldNode)
		{
			XmlNode newAssetLibraryFieldNode = XmlUtility.StringToXmlNode(assetLibraryFields);

			AddFieldsToXML(xmlFieldNode, newAssetLibraryFieldNode);
		}

		/// <summary>
		/// Removes every direct FieldRef child of the Fields element. FieldRefs nested in a Field
		/// are left alone.
		/// </summary>
		private void RemoveRootFieldRefs(XmlNode xmlFieldNode)
		{
			// Children are copied to an array first, because removing nodes while walking the live
			// ChildNodes list would skip entries.
			XmlNode[] fieldRefNodes = new XmlNode[xmlFieldNode.ChildNodes.Count];
			for (int iCounter = 0; iCounter < xmlFieldNode.ChildNodes.Count; iCounter++)
			{
				fieldRefNodes[iCounter] = xmlFieldNode.ChildNodes[iCounter];
			}
			foreach (XmlNode n in fieldRefNodes)
			{
				if (n.Name == "FieldRef")
				{
					xmlFieldNode.RemoveChild(n);
				}
			}
		}

		/// <summary>
		/// Removes every direct child that is not a text node and lacks a Type attribute, so
		/// FieldRef leftovers and untyped fields are both dropped.
		/// </summary>
		private void RemoveDeletedFieldRefs(XmlNode xmlFieldNode)
		{
			XmlNode[] fieldRefNodes = new XmlNode[xmlFieldNode.ChildNodes.Count];
			for (int iCounter = 0; iCounter < xmlFieldNode.ChildNodes.Count; iCounter++)
			{
				fieldRefNodes[iCounter] = xmlFieldNode.ChildNodes[iCounter];
			}
			foreach (XmlNode n in fieldRefNodes)
			{
				// Text nodes are skipped since they carry no attributes to test.
				if (n.NodeType.ToString() != "Text")
				{
					if (n.Attributes["Type"] == null)
						xmlFieldNode.RemoveChild(n);
				}
			}
		}

		/// <summary>
		/// Adds the ecm_* record-declaration entries from MetaInfo as list attributes, only on 2010
		/// and later.
		/// </summary>
		private void AddListRecordDeclarationSettings(XmlWriter xmlWriter, string metaInfo)
		{
			if (SharePointVersion.IsSharePoint2010OrLater)
			{
				string tempStr = string.Empty;
				if (metaInfo.IndexOf("ecm_ListReadyForIPR:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_ListReadyForIPR:SW|") + "ecm_ListReadyForIPR:SW|".Length);
					// The value runs up to the next CRLF. "ecm_AutoDeclareRecords:SW|True\r\n"
					// gives "True".
					xmlWriter.WriteAttributeString("ListReadyForIPR", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
				if (metaInfo.IndexOf("ecm_IPRListUseListSpecific:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_IPRListUseListSpecific:SW|") + "ecm_IPRListUseListSpecific:SW|".Length);
					xmlWriter.WriteAttributeString("IPRListUseListSpecific", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
				if (metaInfo.IndexOf("ecm_ListFieldsReadyForIPR:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_ListFieldsReadyForIPR:SW|") + "ecm_ListFieldsReadyForIPR:SW|".Length);
					xmlWriter.WriteAttributeString("ListFieldsReadyForIPR", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
				if (metaInfo.IndexOf("ecm_ListReadyForLocking:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_ListReadyForLocking:SW|") + "ecm_ListReadyForLocking:SW|".Length);
					xmlWriter.WriteAttributeString("ListReadyForLocking", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
				if (metaInfo.IndexOf("ecm_AutoDeclareRecords:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_AutoDeclareRecords:SW|") + "ecm_AutoDeclareRecords:SW|".Length);
					xmlWriter.WriteAttributeString("AutoDeclareRecords", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
				if (metaInfo.IndexOf("ecm_AllowManualDeclaration:SW|") > 0)
				{
					tempStr = metaInfo.Substring(metaInfo.IndexOf("ecm_AllowManualDeclaration:SW|") + "ecm_AllowManualDeclaration:SW|".Length);
					xmlWriter.WriteAttributeString("AllowManualDeclaration", tempStr.Substring(0, tempStr.IndexOf("\r\n")));
				}
			}
		}

		/// <summary>
		/// For each Calculated field, copies the DisplayName of every referenced field onto its
		/// FieldRef and removes FieldRefs whose field no longer exists.
		/// </summary>
		private void AddDisplayNamesToFieldRefs(XmlNode xmlFieldNode)
		{
			XmlNodeList calculatedFields = xmlFieldNode.SelectNodes("//Field[@Type='Calculated']");
			foreach (XmlNode n in calculatedFields)
			{
				XmlNodeList fieldRefs = n.SelectNodes("./FieldRefs/FieldRef");
				// FieldRefs are snapshotted into an array because some are removed inside the
				// loop.
				XmlNode[] arrFieldRefs = new XmlNode[fieldRefs.Count];
				for (int iCounter = 0; iCounter < fieldRefs.Count; iCounter++)
				{
					arrFieldRefs[iCounter] = fieldRefs[iCounter];
				}
				foreach (XmlNode fr in arrFieldRefs)
				{
					string frName = fr.Attributes["Name"].Value;
					// The "//Field" search covers the whole document, so a match may be any Field,
					// including fields merged in from templates.
					XmlNode matchingField = XmlUtility.MatchFirstAttributeValue("Name", frName, xmlFieldNode.SelectNodes("//Field"));
					if (matchingField != null)
					{
						// A referenced field without a DisplayName keeps its FieldRef unchanged.
						if (matchingField.Attributes["DisplayName"] != null)
						{
							string frDisplayName = matchingField.Attributes["DisplayName"].Value;
							XmlAttribute newAtt = fr.OwnerDocument.CreateAttribute("DisplayName");
							newAtt.Value = frDisplayName;
							fr.Attributes.Append(newAtt);
						}
					}
					else
					{
						// A reference to a field with no matching Name is dropped.
						fr.ParentNode.RemoveChild(fr);
					}
				}
			}
		}

        /// <summary>
        /// Adds fields from the list's template that are missing from the stored schema, and on
        /// 2007 and later merges one extra field set chosen by template number and version.
        /// </summary>
        private void AddBaseFields(XmlNode fieldsXMLNode, int iBaseTemplate, int iBaseType, string featureID)
        {
            SPListTemplate baseTemplate = FindTemplateByID(iBaseTemplate, featureID);
            if (baseTemplate == null)
            {
                // Falls back to the base type as a template ID; if neither matches, the fields are
                // left unchanged.
                baseTemplate = FindTemplateByID(iBaseType, featureID);
            }
            if (baseTemplate == null)
            {
                return;
            }
            foreach (XmlNode baseFieldNode in baseTemplate.FieldsXML.ChildNodes)
            {
                // A template field is added only when no direct Field child has the same Name.
                XmlNode matchingField = XmlUtility.MatchFirstAttributeValue("Name", baseFieldNode.Attributes["Name"].Value, fieldsXMLNode.SelectNodes("./Field"));
                if (matchingField == null)
                {
                    XmlNode newFieldNode = fieldsXMLNode.OwnerDocument.CreateElement("Field");
                    XmlNode matchingFieldRef = XmlUtility.MatchFirstAttributeValue("Name", baseFieldNode.Attributes["Name"].Value, fieldsXMLNode.SelectNodes("./FieldRef"));
                    if (matchingFieldRef != null)
                    {
                        // FieldRef attributes are copied first, so they take priority over the
                        // template's attributes with the same name.
                        foreach (XmlAttribute attr in matchingFieldRef.Attributes)
                        {
                            XmlAttribute newAtt = fieldsXMLNode.OwnerDocument.CreateAttribute(attr.Name);
                            newAtt.Value = attr.Value;
                            newFieldNode.Attributes.Append(newAtt);
                        }
                    }
                    foreach (XmlAttribute attr in baseFieldNode.Attributes)
                    {
                        if (newFieldNode.Attributes[attr.Name] == null)
                        {
                            XmlAttribute newAtt = fieldsXMLNode.OwnerDocument.CreateAttribute(attr.Name);
                            newAtt.Value = attr.Value;
                            newFieldNode.Attributes.Append(newAtt);
                        }
                    }
                    // FromTemplate="True" marks each field that came from the template rather than
                    // from tp_Fields.
                    XmlAttribute fromTempAtt = fieldsXMLNode.OwnerDocument.CreateAttribute("FromTemplate");
                    fromTempAtt.Value = "True";
                    newFieldNode.Attributes.Append(fromTempAtt);
                    fieldsXMLNode.AppendChild(newFieldNode);
                    if (matchingFieldRef != null)
                    {
                        // The FieldRef is removed once it has been turned into a full Field, so
                        // the FieldRef is not kept next to the new Field.
                        fieldsXMLNode.RemoveChild(matchingFieldRef);
                    }
                }
            }

            // Templates 202, 201, 207, 210, 211 and 204 each pick their own field set. The 2007
            // set is used on 2007 and the 2010 set on later versions.
            if (SharePointVersion.IsSharePoint2007OrLater)
            {
                XmlNode eventsFieldsXML = null;
                if (iBaseTemplate == 202)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007AttendeesFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010AttendeesFields);
                    }
                }
                else if (iBaseTemplate == 201)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007AgendaFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010AgendaFields);
                    }
                }
                else if (iBaseTemplate == 207)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007ObjectivesFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010ObjectivesFields);
                    }
                }
                else if (iBaseTemplate == 210)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007DirectionsFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010DirectionsFields);
                    }
                }
                else if (iBaseTemplate == 211)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007ThingsToBringFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010ThingsToBringFields);
                    }
                }
                else if (iBaseTemplate == 204)
                {
                    if (SharePointVersion.IsSharePoint2007)
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2007DecisionFields);
                    }
                    else
                    {
                        eventsFieldsXML = XmlUtility.StringToXmlNode(s2010DecisionFields);
                    }
                }
                else if (SharePointVersion.IsSharePoint2007)
                {
                    // Any other template gets the general field set for the running version.
                    eventsFieldsXML = XmlUtility.StringToXmlNode(s2007Fields);
                }
                else
                {
                    eventsFieldsXML = XmlUtility.StringToXmlNode(s2010Fields);
                }
                // The chosen set is merged through AddFieldsToXML, which also serves the template
                // 851 columns.
                AddFieldsToXML(fieldsXMLNode, eventsFieldsXML);
            }
        }
    }
}
