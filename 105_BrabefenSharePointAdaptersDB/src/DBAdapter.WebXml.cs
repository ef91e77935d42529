/*
 * Reads web rows from the content database with ADO.NET and writes them as XML through an
 * XmlWriter. GetSubWebsXML selects the child webs of the adapter's current WebID, sorts them by
 * Title and writes a Webs element with one Web child per row, filled in short form by GetWebXML.
 * In full form GetWebXML adds database, site collection, permission, metainfo, regional,
 * look-and-feel, publishing and feature attributes, handing the metainfo text to helpers that
 * parse record settings and associated groups and resolve group and theme names with further
 * queries. Each query uses its own SqlConnection inside a using block. Callers must have a start
 * element open before calling GetWebXML, because every value is written with WriteAttributeString
 * on the current element.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Xml;
using System.Globalization;

using System.Data.SqlClient;

using Brabefen;
using Brabefen.Licensing;
using Brabefen.DataStructures.Generic;
using Brabefen.Utilities;
using Brabefen.Actions;
using Brabefen.Connectivity.Common;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.SharePoint.Adapters.Workflows;
using Brabefen.SharePoint.Adapters.Helpers;
using Brabefen.SharePoint.Adapters.Security;
using Brabefen.SharePoint.Utilities;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Brabefen.SharePoint.Adapters.Expert.IMigrationExpertReports
    {
        #region Private Method

        /// <summary>
        /// Writes one Web element per child web of the adapter's WebID into a Webs wrapper. The
        /// wrapper is written even when no rows come back, so the output is then an empty Webs
        /// element.
        /// </summary>
        private void GetSubWebsXML(XmlWriter xmlWriter)
        {
            DataTable dtSubWebs = new DataTable("Webs");
            using (SqlConnection dbSqlConnection = new SqlConnection(ConnectionString))
            {
                dbSqlConnection.Open();
                // The default query selects child webs by ParentWebID. It is replaced below only
                // when IsPortal is true.
                string sQuery = "select * from webs where ParentWebID = @WebID";
                if (IsPortal)
                {
                    // Portal Checks
                    sQuery = "Declare @Cnt as Int\n";
                    // The portal batch counts catdef rows whose webUrl equals '*' plus this web's
                    // FullUrl. When the count is exactly 1, it returns webs whose catdef row has
                    // this web's CatID as ParentID. Otherwise, with zero or several matches, it
                    // falls back to the plain ParentWebID query.
                    sQuery += "select @Cnt = count(*) from catdef where webUrl = (select '*' + FullUrl from webs where ID = @WebID)\n";
                    sQuery += "if (@Cnt = 1)\n";
                    sQuery += "  select w.* from webs w, catdef c where c.ParentID = (select c.CatID from webs w, catdef c where w.id = @WebID and c.weburl = '*' + w.fullurl) and c.weburl = '*' + w.fullurl order by w.title\n";
                    sQuery += "else\n";
                    sQuery += "  select * from webs where ParentWebID = @WebID";
                }

                SqlCommand dbCommand = GetSqlCommand(sQuery, dbSqlConnection);
                // The one @WebID parameter serves both queries, because the portal batch refers to
                // it several times.
                dbCommand.Parameters.Add(new SqlParameter("WebID", WebID));
                SqlDataAdapter dbDataApterWebs = new SqlDataAdapter(dbCommand);
                dbDataApterWebs.Fill(dtSubWebs);
            }
            // Rows are sorted by Title here whatever order SQL returned them in, since only the
            // portal branch has an ORDER BY.
            SortedRowCollection sortedRows = new SortedRowCollection(dtSubWebs.Rows,"Title");

            xmlWriter.WriteStartElement("Webs");
            foreach (DataRow dr in sortedRows)
            {
                xmlWriter.WriteStartElement("Web");
                // Passing false makes GetWebXML stop after the identity attributes, so each child
                // is written in short form.
                GetWebXML(dr, xmlWriter, false, SiteID);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();	// End Element For "Webs"
        }

        /// <summary>
        /// Returns the FeatureId values for SiteID and the given web id as one comma-separated
        /// string, or null when there is nothing to return. For example, rows A and B build "A,B,"
        /// and the trailing comma is then cut, giving "A,B".
        /// </summary>
        private string GetWebFeatures(string sWebID)
        {
            DataTable dtWebFeatures = new DataTable("WebFeatures");
            using (SqlConnection dbSqlConnection = new SqlConnection(ConnectionString))
            {
                dbSqlConnection.Open();

                SqlCommand dbCommand = GetSqlCommand("select FeatureId from Features where SiteID = @SiteID and WebID = @WebID", dbSqlConnection);
                dbCommand.Parameters.Add(new SqlParameter("SiteID", SiteID));
                dbCommand.Parameters.Add(new SqlParameter("WebID", sWebID));
                SqlDataAdapter dbDataAdapterFeatures = new SqlDataAdapter(dbCommand);
                dbDataAdapterFeatures.Fill(dtWebFeatures);
            }
            // With no rows the method returns null, and callers then omit the attribute.
            if (dtWebFeatures.Rows.Count == 0)
                return null;

            string sFeatures = null;
            foreach (DataRow FeaturesDataRow in dtWebFeatures.Rows)
            {
                // DBNull ids are skipped. The first append works on a null sFeatures because C#
                // string concatenation treats null as empty.
                if (FeaturesDataRow["FeatureId"] != null && !(FeaturesDataRow["FeatureId"] is System.DBNull))
                    sFeatures += FeaturesDataRow["FeatureId"].ToString() + ",";
            }
            // If every row held DBNull, nothing was appended, so null is returned rather than an
            // empty string.
            if (sFeatures == null)
                return null;
            // Removes the single trailing comma left by the loop. This is safe here because at
            // least one id was appended.
            sFeatures = sFeatures.Substring(0, sFeatures.Length - 1);
            return sFeatures;
        }

        /// <summary>
        /// Writes attributes for one web row onto the element the caller has already opened. With
        /// bGetFullXML false it writes only the identity attributes and returns. With true it also
        /// runs GetSiteData, the metainfo parsers and several further queries.
        /// </summary>
        private void GetWebXML(DataRow dr, XmlWriter xmlWriter, bool bGetFullXML, string sSiteId)
        {
                string sMetaInfo;
                string sAllowedWebTemplates;
                string sInheritedWebTemplates;
                string sAllowedPageLayouts;
                string sDefaultPageLayout;
                string sAllowSpacesInPageName;
                string sManagingEditor;
                string sCopyright;
                string sWebMaster;
                string sRssTimeToLive;
				// The template id is read once. It is written as an attribute, used to set the
				// cached current template, and, at the end, compared with "2" to decide whether
				// meeting data is written.
				string sWebTemplateID = dr["WebTemplate"].ToString();

                #region Site Specific Items

                // Site Attributes
                xmlWriter.WriteAttributeString("ID", dr["Id"].ToString());
                // FullUrl is stored without a leading slash, so one is added. For example,
                // "sites/a" gives "/sites/a", and an empty FullUrl gives "/".
                xmlWriter.WriteAttributeString("ServerRelativeUrl", ("/" + dr["FullUrl"].ToString()));
                xmlWriter.WriteAttributeString("Name", Utils.GetNameFromURL(dr["FullUrl"].ToString()));
                
                xmlWriter.WriteAttributeString("Title", dr["Title"].ToString());
                xmlWriter.WriteAttributeString("Locale", dr["Locale"].ToString());
                xmlWriter.WriteAttributeString("Language", dr["Language"].ToString());
				xmlWriter.WriteAttributeString("WebTemplateID", sWebTemplateID);
				xmlWriter.WriteAttributeString("WebTemplateConfig", dr["ProvisionConfig"].ToString());
                // WebTemplateName is always written empty, and IsSearchable is always "True".
                xmlWriter.WriteAttributeString("WebTemplateName", "");
                xmlWriter.WriteAttributeString("IsSearchable", "True");
                xmlWriter.WriteAttributeString("TimeZone", dr["TimeZone"].ToString());

				// m_sCurrentWebTemplate is set only while it is still null, so the first web
				// serialized decides it. Its template id is mapped through
				// WebTemplateCodeDictionary, and an unmapped id is kept as it is.
				if (m_sCurrentWebTemplate == null)
				{
					if (WebTemplateCodeDictionary.ContainsKey(sWebTemplateID))
						m_sCurrentWebTemplate = WebTemplateCodeDictionary[sWebTemplateID];
					else
						m_sCurrentWebTemplate = sWebTemplateID;
				}
				#endregion

				// GetSubWebsXML ends here. Everything below is written only for the full form.
				if (!bGetFullXML)
                    return;

                #region Database Information

                xmlWriter.WriteAttributeString("DatabaseServerName", m_sServer);
                xmlWriter.WriteAttributeString("DatabaseName", Database);
                // TimeCreated is cast straight to DateTime, so that column must not be DBNull.
                xmlWriter.WriteAttributeString("CreatedDate", Utils.FormatDate(Utils.MakeTrueUTCDateTime((DateTime)dr["TimeCreated"])));
                xmlWriter.WriteAttributeString("Author", dr["CreatedBy"] == System.DBNull.Value ? "" : dr["CreatedBy"].ToString());

                object oLastModifiedDate;
                // When LastItemModifiedDate is DBNull, the creation time is written in its place.
                oLastModifiedDate = dr["LastItemModifiedDate"] == System.DBNull.Value ? dr["TimeCreated"] : dr["LastItemModifiedDate"];
                xmlWriter.WriteAttributeString("LastItemModifiedDate", Utils.FormatDate(Utils.MakeTrueUTCDateTime((DateTime)oLastModifiedDate)));

                #endregion


                #region Site Collection Items
                // These locals are filled by GetSiteData through out parameters.
                string sServerRelativeUrl;
                string sSiteCollectionQuotaId;
                string sQuotaStorageLimit;
                string sQuotaStorageWarning;
                string sRootWebGuid;
                string sRootSiteGuid;
                string sTaxonomyListGuid;
                string sAuditFlags;
                string sExperienceVersion;
                string sTrimAuditLog;
                string sAuditLogTrimmingCallout;
                string sAuditLogTrimmingRetention;
                string sAuditLogReportStorageLocation;
                string sAllowRssFeeds;

                // Site Collection Items
                GetSiteData(
                    SiteID,
                    out sServerRelativeUrl, 
                    out sSiteCollectionQuotaId, 
                    out sQuotaStorageLimit, 
                    out sQuotaStorageWarning,
                    out sRootWebGuid, 
                    out sRootSiteGuid,
                    out sTaxonomyListGuid, 
                    out sAuditFlags, 
                    out sTrimAuditLog, 
                    out sAuditLogTrimmingCallout, 
                    out sAuditLogTrimmingRetention, 
                    out sAuditLogReportStorageLocation,
                    out sExperienceVersion, 
                    out sAllowRssFeeds);
                
                // These values come from the site collection identified by SiteID, not from the
                // row, so every web of one collection gets the same values.
                xmlWriter.WriteAttributeString("SiteCollectionServerRelativeUrl", sServerRelativeUrl);
                xmlWriter.WriteAttributeString("RootWebGUID", sRootWebGuid);
                xmlWriter.WriteAttributeString("RootSiteGUID", sRootSiteGuid);
                xmlWriter.WriteAttributeString("TaxonomyListGUID", sTaxonomyListGuid);
                xmlWriter.WriteAttributeString("QuotaID", sSiteCollectionQuotaId);
                xmlWriter.WriteAttributeString("QuotaStorageLimit", sQuotaStorageLimit);
                xmlWriter.WriteAttributeString("QuotaStorageWarning", sQuotaStorageWarning);
                string sExpVer;
                // ExperienceVersion is written only on 2013 or later and only when it is
                // non-empty. A value beginning "4." maps to "14", and any other value maps to
                // "15"; for example, "15.0" gives "15".
                if (!string.IsNullOrEmpty(sExperienceVersion) && SharePointVersion.IsSharePoint2013OrLater)
                {
                    if (sExperienceVersion.StartsWith("4."))
                    {
                        sExpVer = "14";
                    }
                    else
                    {
                        sExpVer = "15";
                    }
                    xmlWriter.WriteAttributeString("ExperienceVersion", sExpVer);
                }
                // Audit flags are written from 2007 onward, and the trimming settings only from
                // 2010 onward.
                if (this.SharePointVersion.IsSharePoint2007OrLater)
                    xmlWriter.WriteAttributeString("AuditFlags", sAuditFlags);
                if (this.SharePointVersion.IsSharePoint2010OrLater)
                {
                    xmlWriter.WriteAttributeString("TrimAuditLog", sTrimAuditLog);
                    xmlWriter.WriteAttributeString("AuditLogTrimmingCallout", sAuditLogTrimmingCallout);
                    xmlWriter.WriteAttributeString("AuditLogTrimmingRetention", sAuditLogTrimmingRetention);
                    xmlWriter.WriteAttributeString("AuditLogReportStorageLocation", sAuditLogReportStorageLocation);

                }
                
                #endregion

                #region Site Specific Items

                // Other Attributes
                xmlWriter.WriteAttributeString("Description", dr["Description"].ToString());
                
                #endregion

                #region Role/Permission Information

                // IsSiteAdmin is always written as "True".
                xmlWriter.WriteAttributeString("IsSiteAdmin", "True");
				bool bUniquePermissions = false;
				bool bUniqueRoles = false;

                // This branch covers 2003 portal rows with a non-null SecurityProvider.
                // Permissions count as unique only when InheritSecurity is a real false, so DBNull
                // means inherited, and roles simply follow permissions.
                if (this.SharePointVersion.IsSharePoint2003 && IsPortal && dr.Table.Columns.Contains("SecurityProvider") && !(dr["SecurityProvider"] is System.DBNull))
                {
                    object bInherits = dr["InheritSecurity"];
                    if (bInherits != null && !(bInherits is System.DBNull) && !((bool)bInherits))
                        bUniquePermissions = true;
                    bUniqueRoles = bUniquePermissions;
                }
                else
                {
                    // Otherwise a web has unique permissions when it is its own
                    // FirstUniqueAncestorWebId, and unique roles when RoleDefWebId equals its own
                    // Id. Both comparisons are made on the string forms of the values.
                    bUniquePermissions = (dr["FirstUniqueAncestorWebId"].ToString() == dr["Id"].ToString());
                    bUniqueRoles = (dr["RoleDefWebId"].ToString() == dr["Id"].ToString());
                }


                xmlWriter.WriteAttributeString("HasUniquePermissions", bUniquePermissions.ToString());
				xmlWriter.WriteAttributeString("HasUniqueRoles", bUniqueRoles.ToString());
                
                object oUniqueRequestAccessEmail = dr["UniqueRequestAccessEmail"];
                // RequestAccessEnabled is True only when the email value is neither null, DBNull
                // nor empty. The raw value is still written as RequestAccessEmail.
                bool bRequestAccessSet = oUniqueRequestAccessEmail != null && !(oUniqueRequestAccessEmail is System.DBNull) && !String.IsNullOrEmpty(oUniqueRequestAccessEmail.ToString());
                xmlWriter.WriteAttributeString("RequestAccessEnabled", bRequestAccessSet.ToString());
                xmlWriter.WriteAttributeString("RequestAccessEmail", oUniqueRequestAccessEmail.ToString());
                #endregion

                // The web's Flags bitmask is read once for the navigation call and for the
                // ParserEnabled and AllowRSSFeeds bits. The ASPX index mode below reads the column
                // again.
                long lMetaInfoFlags = Convert.ToInt64(dr["Flags"]);

                if (this.SharePointVersion.IsSharePoint2007OrLater)
                {
                    // A DBNull NavParentWebId turns into "" through ToString, so a missing parent
                    // gives False.
                    if (dr["NavParentWebId"].ToString() != "")
                    {
                        xmlWriter.WriteAttributeString("InheritGlobalNavigation", true.ToString());
                    }
                    else
                    {
                        xmlWriter.WriteAttributeString("InheritGlobalNavigation", false.ToString());
                    }
                }

                #region MetaInfo Requiring information

                // The metainfo blob is decoded as UTF-8 text. The "key:TYPE|value" lines are then
                // searched as plain text, one line per CRLF.
                if (!DBNull.Value.Equals(dr["metainfo"]))
                {
                    sMetaInfo = System.Text.Encoding.UTF8.GetString((byte[])dr["metainfo"]);

                    // Convert.ToInt32 throws OverflowException if Flags does not fit in an int.
                    GetWebNavigationXML(xmlWriter, sMetaInfo, Convert.ToInt32(lMetaInfoFlags));

                    if (this.SharePointVersion.IsSharePoint2007OrLater)
                    {
                        // Each Inherits attribute is True if the key is found with either the SW
                        // or the BW marker. IndexOf is case-sensitive, so NoCrawl matches only a
                        // lowercase "true".
                        xmlWriter.WriteAttributeString("InheritsMasterPage",
                            sMetaInfo.IndexOf("InheritsMasterUrl:SW|True") != -1 || sMetaInfo.IndexOf("InheritsMasterUrl:BW|True") != -1 ? "True" : "False");

                        xmlWriter.WriteAttributeString("InheritsCustomMasterPage",
                            sMetaInfo.IndexOf("InheritsCustomMasterUrl:SW|True") != -1 || sMetaInfo.IndexOf("InheritsCustomMasterUrl:BW|True") != -1 ? "True" : "False");

                        xmlWriter.WriteAttributeString("InheritsAlternateCssUrl",
                           sMetaInfo.IndexOf("InheritsAlternateCssUrl:SW|True") != -1 || sMetaInfo.IndexOf("InheritsAlternateCssUrl:BW|True") != -1 ? "True" : "False");

                        xmlWriter.WriteAttributeString("NoCrawl",
                           sMetaInfo.IndexOf("NoCrawl:SW|true") != -1 || sMetaInfo.IndexOf("NoCrawl:BW|true") != -1 ? "True" : "False");
                    }

                    // Adds the record declaration attributes, each only when its key is present in
                    // the metainfo.
                    AddRecordDecalarationSettings(xmlWriter, sMetaInfo);
                    
                    // Web Template Info
                    int iEndPos;
                    // Each block below finds its key, takes the text after it up to the next CRLF,
                    // or to the end if there is none, and writes that text. For example,
                    // "__WebTemplates:SW|a;b\r\nx" gives "a;b". A block writes its attribute only
                    // when the key is found at a position greater than 0.
                    if (sMetaInfo.IndexOf("__WebTemplates:SW|") > 0)
                    {
                        sAllowedWebTemplates = sMetaInfo.Substring(sMetaInfo.IndexOf("__WebTemplates:SW|") + "__WebTemplates:SW|".Length);
                        iEndPos = sAllowedWebTemplates.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("AllowedWebTemplates", iEndPos >= 0 ? sAllowedWebTemplates.Substring(0, iEndPos) : sAllowedWebTemplates);
                    }
                    // The same extraction pattern is used for the inherited web template setting.
                    if (sMetaInfo.IndexOf("__InheritWebTemplates:SW|") > 0)
                    {
                        sInheritedWebTemplates = sMetaInfo.Substring(sMetaInfo.IndexOf("__InheritWebTemplates:SW|") + "__InheritWebTemplates:SW|".Length);
                        iEndPos = sInheritedWebTemplates.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("InheritWebTemplates", iEndPos >= 0 ? sInheritedWebTemplates.Substring(0, iEndPos) : sInheritedWebTemplates);
                    }

                    // Page layout settings are read the same way; each attribute appears only if
                    // its key is in the metainfo.
                    if (sMetaInfo.IndexOf("__PageLayouts:SW|") > 0)
                    {
                        sAllowedPageLayouts = sMetaInfo.Substring(sMetaInfo.IndexOf("__PageLayouts:SW|") + "__PageLayouts:SW|".Length);
                        iEndPos = sAllowedPageLayouts.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("AllowedPageLayouts", iEndPos >= 0 ? sAllowedPageLayouts.Substring(0, iEndPos) : sAllowedPageLayouts);
                    }
                    if (sMetaInfo.IndexOf("__DefaultPageLayout:SW|") > 0)
                    {
                        sDefaultPageLayout = sMetaInfo.Substring(sMetaInfo.IndexOf("__DefaultPageLayout:SW|") + "__DefaultPageLayout:SW|".Length);
                        iEndPos = sDefaultPageLayout.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("DefaultPageLayout", iEndPos >= 0 ? sDefaultPageLayout.Substring(0, iEndPos) : sDefaultPageLayout);
                    }

                    if (sMetaInfo.IndexOf("__AllowSpacesInNewPageName:SW|") > 0)
                    {
                        sAllowSpacesInPageName = sMetaInfo.Substring(sMetaInfo.IndexOf("__AllowSpacesInNewPageName:SW|") + "__AllowSpacesInNewPageName:SW|".Length);
                        iEndPos = sAllowSpacesInPageName.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("AllowSpacesInNewPageName", iEndPos >= 0 ? sAllowSpacesInPageName.Substring(0, iEndPos) : sAllowSpacesInPageName);
                    }

                    // The RSS channel values use the SW marker, but the time-to-live below is
                    // looked up with the IW marker.
                    if (sMetaInfo.IndexOf("vti_rss_ManagingEditor:SW|") > 0)
                    {
                        sManagingEditor = sMetaInfo.Substring(sMetaInfo.IndexOf("vti_rss_ManagingEditor:SW|") + "vti_rss_ManagingEditor:SW|".Length);
                        iEndPos = sManagingEditor.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("RssManagingEditor", iEndPos >= 0 ? sManagingEditor.Substring(0, iEndPos) : sManagingEditor);
                    }
                    if (sMetaInfo.IndexOf("vti_rss_Copyright:SW|") > 0)
                    {
                        sCopyright = sMetaInfo.Substring(sMetaInfo.IndexOf("vti_rss_Copyright:SW|") + "vti_rss_Copyright:SW|".Length);
                        iEndPos = sCopyright.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("RssCopyright", iEndPos >= 0 ? sCopyright.Substring(0, iEndPos) : sCopyright);
                    }
                    if (sMetaInfo.IndexOf("vti_rss_WebMaster:SW|") > 0)
                    {
                        sWebMaster = sMetaInfo.Substring(sMetaInfo.IndexOf("vti_rss_WebMaster:SW|") + "vti_rss_WebMaster:SW|".Length);
                        iEndPos = sWebMaster.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("RssWebMaster", iEndPos >= 0 ? sWebMaster.Substring(0, iEndPos) : sWebMaster);
                    }
                    // With the IW marker the extracted text is written as it appears, with no
                    // numeric parsing.
                    if (sMetaInfo.IndexOf("vti_rss_TimeToLive:IW|") > 0)
                    {
                        sRssTimeToLive = sMetaInfo.Substring(sMetaInfo.IndexOf("vti_rss_TimeToLive:IW|") + "vti_rss_TimeToLive:IW|".Length);
                        iEndPos = sRssTimeToLive.IndexOf("\r\n");
                        xmlWriter.WriteAttributeString("RssTimeToLive", iEndPos >= 0 ? sRssTimeToLive.Substring(0, iEndPos) : sRssTimeToLive);
                    }

                    // Resolves associated group ids from the metainfo into group names. Any
                    // failure inside is swallowed there.
                    WriteAssociatedGroupData(sMetaInfo, xmlWriter);
                }

				// 'Parser Enabled'	set by Checkbox:  "Users can author pages using an editor program."
                xmlWriter.WriteAttributeString("ParserEnabled", ((lMetaInfoFlags & 128L) <= 0).ToString());
                
				// This value comes from GetSiteData, while the AllowRSSFeeds attribute below comes
				// from this web's own Flags. Both are written even when metainfo is null.
				xmlWriter.WriteAttributeString("AllowRSSSiteFeeds", sAllowRssFeeds);
				// A set 8 bit disables feeds: Flags 9 gives "False" and Flags 1 gives "True".
				// ParserEnabled above works the same way, being True only while bit 128 is clear.
				xmlWriter.WriteAttributeString("AllowRSSFeeds", ((lMetaInfoFlags & 8L) > 0 ? "False" : "True"));
                #endregion

                #region Look and Feel

                // An empty or DBNull DefTheme becomes "none". On 2007 and earlier, or for "none",
                // only the first space-separated token is written.
                string sDefTheme = dr["DefTheme"].ToString() == "" ? "none" : dr["DefTheme"].ToString();
                string[] sDefThemeArray = sDefTheme.Split(' ');
                if (this.SharePointVersion.IsSharePoint2007OrEarlier || "none".Equals(sDefTheme))
                {
                    xmlWriter.WriteAttributeString("SiteTheme", sDefThemeArray[0]);
                }
                else
                {
                    // For later versions the name is cut after the last '/' and then after the
                    // last '#'. For example, "a/b#C1" gives "C1". A trailing separator leaves an
                    // empty name, and then no SiteTheme attribute is written.
                    int iLastSlashIndex = sDefTheme.LastIndexOf('/');
                    if (iLastSlashIndex >= 0)
                    {
                        if (iLastSlashIndex != sDefTheme.Length - 1)
                            sDefTheme = sDefTheme.Substring(iLastSlashIndex + 1);
                        else
                            sDefTheme = String.Empty;
                    }
                    int iLastHashIndex = sDefTheme.LastIndexOf('#');
                    if (iLastHashIndex >= 0)
                    {
                        if (iLastHashIndex != sDefTheme.Length - 1)
                            sDefTheme = sDefTheme.Substring(iLastHashIndex + 1);
                        else
                            sDefTheme = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(sDefTheme))
                    {
                        // The map is built by a fresh query on each call. A name that is not in
                        // the map also leaves SiteTheme unwritten.
                        Dictionary<string, string> uniqueToRealNameMap = GetThemeUniqueToRealNameMap();
                        if (uniqueToRealNameMap.ContainsKey(sDefTheme))
                            xmlWriter.WriteAttributeString("SiteTheme", uniqueToRealNameMap[sDefTheme]);
                    }
                }
                xmlWriter.WriteAttributeString("RegionalSortOrder", dr["Collation"].ToString());
                xmlWriter.WriteAttributeString("Calendar", dr["CalendarType"].ToString());
                // The alternate calendar and work-day attributes are written only when the
                // CalendarViewOptions column exists. Its low three bits give FirstDayOfWeek, and
                // bit 0x20 gives ShowWeeks. For example, 42 (0x2A) gives FirstDayOfWeek 2 and
                // ShowWeeks True.
                if (dr.Table.Columns.Contains("CalendarViewOptions"))
                {
                    xmlWriter.WriteAttributeString("AlternateCalendar", dr["AltCalendarType"].ToString());
                    xmlWriter.WriteAttributeString("FirstDayOfWeek", (Convert.ToInt64(dr["CalendarViewOptions"].ToString()) & 0x7).ToString());
                    xmlWriter.WriteAttributeString("ShowWeeks", (Convert.ToInt64(dr["CalendarViewOptions"].ToString()) & 0x20) > 0 ? "True" : "False");

                    // FirstWeekOfYear is "2" when bit 0x10 is set, otherwise "1" when bit 0x8 is
                    // set, otherwise "0". For example, 42 has 0x10 clear and 0x8 set, giving "1".
                    int calendarViewOptions = Convert.ToInt32(dr["CalendarViewOptions"].ToString());
                    xmlWriter.WriteAttributeString("FirstWeekOfYear", (calendarViewOptions & 0x10) > 0 ? "2" : ((calendarViewOptions & 0x8) > 0 ? "1" : "0"));
                    xmlWriter.WriteAttributeString("WorkDays", dr["Workdays"].ToString());
                    xmlWriter.WriteAttributeString("WorkDayStartHour", dr["WorkDayStartHour"].ToString());
                    xmlWriter.WriteAttributeString("WorkDayEndHour", dr["WorkDayEndHour"].ToString());
                }
                xmlWriter.WriteAttributeString("TimeFormat", dr["Time24"].ToString());
                if (dr.Table.Columns.Contains("AdjustHijriDays"))
                {
                    // An empty or DBNull AdjustHijriDays is written as "0".
                    xmlWriter.WriteAttributeString("AdjustHijriDays", dr["AdjustHijriDays"].ToString() == "" ? "0" : dr["AdjustHijriDays"].ToString());
                }

                // Asp Page Indexing
                string sASPXPageIndexingMode = (Convert.ToInt64(dr["Flags"]) & 0x1000) > 0
                    ? "Never"
                    : (Convert.ToInt64(dr["Flags"]) & 0x0800) > 0
                        ? "Always"
                        : "Automatic";

                // Bit 0x1000 is tested before 0x0800, so Flags 0x1800 gives "Never", 0x0800 alone
                // gives "Always", and neither gives "Automatic".
                xmlWriter.WriteAttributeString("ASPXPageIndexMode", sASPXPageIndexingMode);

                // Pages
                if (dr.Table.Columns.Contains("MasterUrl"))
                {
                    // The master page URL is normalized to exactly one leading slash. An empty or
                    // DBNull value becomes "/".
                    string sMasterPage = dr["MasterUrl"].ToString();
                    xmlWriter.WriteAttributeString("MasterPage", ("/" + sMasterPage.TrimStart('/')));
                }
                if (dr.Table.Columns.Contains("CustomMasterUrl"))
                {
                    string sCustomMasterPage = dr["CustomMasterUrl"].ToString();
                    xmlWriter.WriteAttributeString("CustomMasterPage", ("/" + sCustomMasterPage.TrimStart('/')));
                }

                // Style Sheets
                if (dr.Table.Columns.Contains("AlternateCSSUrl"))
                {
                    string sAlternateCssUrl = dr["AlternateCSSUrl"].ToString();
                    // A slash is prefixed only to non-empty relative values. Absolute URLs
                    // containing "://" and values already starting with "/" are left as they are.
                    if (!string.IsNullOrEmpty(sAlternateCssUrl) && !sAlternateCssUrl.Contains("://") && !sAlternateCssUrl.StartsWith("/"))
                    {
                        sAlternateCssUrl = "/" + sAlternateCssUrl;
                    }

                    xmlWriter.WriteAttributeString("AlternateCssUrl", sAlternateCssUrl);
                }

                // UIVersion added in SharePoint 2010
                var uiVersion = string.Empty;

                // UIVersion is "3" on 2007 and the column value on 2010 or later when the column
                // exists. Otherwise it is written as an empty string, so the attribute is always
                // present.
                if (this.SharePointVersion.IsSharePoint2007)
                {
                    uiVersion = "3";
                }
                else if (this.SharePointVersion.IsSharePoint2010OrLater && dr.Table.Columns.Contains("UIVersion"))
                {
                    uiVersion = dr["UIVersion"].ToString();
                }

                xmlWriter.WriteAttributeString("UIVersion", uiVersion);


                // Publishing
                if (this.SharePointVersion.IsSharePoint2007OrLater)
                {
                    bool bPublishingFeatureActivated;
                    // Both lookups use the row's own Id. WelcomePage is omitted when the lookup
                    // returns null.
                    bPublishingFeatureActivated = HasPublishingFeatureActivated(dr["Id"].ToString());
                    xmlWriter.WriteAttributeString("PublishingFeatureActivated", bPublishingFeatureActivated.ToString());
                    string sWelcomePage = GetWebWelcomePage(dr["Id"].ToString());
                    if (sWelcomePage != null) xmlWriter.WriteAttributeString("WelcomePage", sWelcomePage);
                }
                else
                {
                    xmlWriter.WriteAttributeString("PublishingFeatureActivated", bool.FalseString);
                }

                // Features
                if (this.SharePointVersion.IsSharePoint2007OrLater)
                {
                    // This lookup uses the adapter's WebID and SiteID. A null result, meaning no
                    // feature rows, omits the attribute.
                    string sSiteFeatures = this.GetWebFeatures(this.WebID);
                    if (sSiteFeatures != null)
                        xmlWriter.WriteAttributeString("SiteFeatures", sSiteFeatures);
                }

                if (this.SharePointVersion.IsSharePoint2007OrLater)
                {
                    // The same helper runs with the all-zero GUID as the web filter, and its list
                    // is written as SiteCollFeatures when it is not null.
                    string sSiteCollFeatures = this.GetWebFeatures("00000000-0000-0000-0000-000000000000");
                    if (sSiteCollFeatures != null)
                        xmlWriter.WriteAttributeString("SiteCollFeatures", sSiteCollFeatures);
                }

                // Meeting Workspace Info, need to check template = '2'
                if (dr["WebTemplate"].ToString() == "2")
                {
                    // This is reached only when the template id is exactly the string "2".
                    GetWebMeetingInstanceXML(xmlWriter);
                }
                #endregion
        }


        /// <summary>
        /// Writes up to four record declaration attributes, one for each ecm_ key found. A key that
        /// is missing produces no attribute.
        /// </summary>
        private void AddRecordDecalarationSettings(XmlWriter xmlWriter, string sMetaInfo)
        {
            //Add Record Declaration Information
            Regex recordDeclReg = new Regex(string.Format(@"^.*{0}.*$", Regex.Escape("ecm_siterecorddeclarationby:SW|")), RegexOptions.Multiline);
            // In Multiline mode the pattern matches the whole line that contains the key. The
            // value is taken by cutting the key's length from the start of the match, so the key
            // has to begin the line.
            Match regMatch = recordDeclReg.Match(sMetaInfo);
            if (regMatch.Success)
            {
                // Multiline '$' matches before '\n', so the CR of a CRLF stays in the match, and
                // Trim removes it along with any spaces.
                xmlWriter.WriteAttributeString("SiteRecordDeclarationBy", regMatch.Value.Substring("ecm_siterecorddeclarationby:SW|".Length).Trim());
            }

            recordDeclReg = new Regex(string.Format(@"^.*{0}.*$", Regex.Escape("ecm_siterecordundeclarationby:SW|")), RegexOptions.Multiline);
            regMatch = recordDeclReg.Match(sMetaInfo);
            if (regMatch.Success)
            {
                xmlWriter.WriteAttributeString("SiteRecordUndeclarationBy", regMatch.Value.Substring("ecm_siterecordundeclarationby:SW|".Length).Trim());
            }

            recordDeclReg = new Regex(string.Format(@"^.*{0}.*$", Regex.Escape("ecm_siterecordrestrictions:SW|")), RegexOptions.Multiline);
            regMatch = recordDeclReg.Match(sMetaInfo);
            if (regMatch.Success)
            {
                xmlWriter.WriteAttributeString("SiteRecordRestrictions", regMatch.Value.Substring("ecm_siterecordrestrictions:SW|".Length).Trim());
            }

            recordDeclReg = new Regex(string.Format(@"^.*{0}.*$", Regex.Escape("ecm_siterecorddeclarationdefault:SW|")), RegexOptions.Multiline);
            regMatch = recordDeclReg.Match(sMetaInfo);
            if (regMatch.Success)
            {
                xmlWriter.WriteAttributeString("SiteRecordDeclarationDefault", regMatch.Value.Substring("ecm_siterecorddeclarationdefault:SW|".Length).Trim());
            }
        }

        /// <summary>
        /// Parses the owner, member, visitor and associated group ids out of the metainfo, reads
        /// their titles in one query, and writes four name attributes. Any exception, such as a key
        /// with no CRLF after it or an id that is not numeric, is caught. All remaining attributes
        /// are then skipped without any error being reported.
        /// </summary>
        private void WriteAssociatedGroupData(string sMetaInfo, XmlWriter xmlWriter)
        {
            try
            {
                //Associated groups info is stored in metainfo. If group is associated, then below key is written
                //  e.g. 
                //      vti_associateownergroup:SW|7
                StringBuilder groupIdsBuilder = new StringBuilder();
                // IndexOf returns -1 for a missing key, and each block below checks for that
                // before it reads a value.
                int ownerGroupStart = sMetaInfo.IndexOf(METAINFO_OWNERKEY);
                int memberGroupStart = sMetaInfo.IndexOf(METAINFO_MEMBERKEY);
                int visitorGroupStart = sMetaInfo.IndexOf(METAINFO_VISITORKEY);
                int associateGroupsStart = sMetaInfo.IndexOf(METAINFO_AGROUPSKEY);
                string sCustomGroupIds = "";

                // An id of -1 means absent. WriteGroupValue never matches it, so the attribute is
                // written empty.
                int ownerGroupId = -1;
                if (ownerGroupStart >= 0)
                {
                    int start = ownerGroupStart + METAINFO_OWNERKEY.Length;
                    string sGroup = sMetaInfo.Substring(start, sMetaInfo.IndexOf("\r\n", start) - start);
                    groupIdsBuilder.Append(sGroup);
                    ownerGroupId = int.Parse(sGroup);
                }
                int memberGroupId = -1;
                if (memberGroupStart >= 0)
                {
                    // A separator is added only if an earlier id was appended. For example, owner
                    // 7 with visitor 9 gives "7, 9".
                    if (ownerGroupId >= 0)
                        groupIdsBuilder.Append(", ");
                    int start = memberGroupStart + METAINFO_MEMBERKEY.Length;
                    string sGroup = sMetaInfo.Substring(start, sMetaInfo.IndexOf("\r\n", start) - start);
                    groupIdsBuilder.Append(sGroup);
                    memberGroupId = int.Parse(sGroup);
                }
                int visitorGroupId = -1;
                if (visitorGroupStart >= 0)
                {
                    if (ownerGroupId >= 0 || memberGroupId >= 0)
                        groupIdsBuilder.Append(", ");
                    int start = visitorGroupStart + METAINFO_VISITORKEY.Length;
                    string sGroup = sMetaInfo.Substring(start, sMetaInfo.IndexOf("\r\n", start) - start);
                    groupIdsBuilder.Append(sGroup);
                    visitorGroupId = int.Parse(sGroup);
                }
                if (associateGroupsStart >= 0)
                {
                    // The associated list is semicolon-separated. Blank entries are dropped, and
                    // the others are reparsed with the invariant culture. For example, "12;15;"
                    // adds "12, 15". The raw text is kept in sCustomGroupIds for
                    // WriteAssociateGroupValue.
                    int start = associateGroupsStart + METAINFO_AGROUPSKEY.Length;
                    string sGroup = sMetaInfo.Substring(start, sMetaInfo.IndexOf("\r\n", start) - start);
                    List<string> customIds = new List<string>();
                    foreach (string sInId in sGroup.Split(';'))
                    {
                        if (!String.IsNullOrEmpty(sInId.Trim()))
                            customIds.Add(int.Parse(sInId, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    }
                    if (customIds.Count > 0)
                    {
                        if (ownerGroupId >= 0 || memberGroupId >= 0 || visitorGroupId >= 0)
                            groupIdsBuilder.Append(", ");
                        groupIdsBuilder.Append(String.Join(", ", customIds.ToArray()));
                    }

                    sCustomGroupIds = sGroup;
                }
                DataTable dtGroups = null;
                // When no ids were found, no query runs and dtGroups stays null, so all four
                // attributes are written empty.
                if (groupIdsBuilder.Length > 0)
                {
                    // The IN list is the comma-joined id text built above, and SiteId is passed as
                    // a parameter.
                    string sQuery = "Select ID, Title from Groups where SiteId=@SiteId and ID in ( " + groupIdsBuilder.ToString() + ")";

                    // The connection is not opened here. SqlDataAdapter.Fill opens a closed
                    // connection itself and closes it again afterwards.
                    using (SqlConnection sqlCon = new SqlConnection(this.ConnectionString))
                    {
                        SqlCommand dbCommand = GetSqlCommand(sQuery, sqlCon);
                        dbCommand.Parameters.Add(new SqlParameter("SiteID", SiteID));
                        SqlDataAdapter da = new SqlDataAdapter(dbCommand);

                        dtGroups = new DataTable();
                        da.Fill(dtGroups);
                    }
                }
                //Write Owners group
                WriteGroupValue("OwnerGroup", ownerGroupId, dtGroups, xmlWriter);
                //Write Members group
                WriteGroupValue("MemberGroup", memberGroupId, dtGroups, xmlWriter);
                //Write Visitors group
                WriteGroupValue("VisitorGroup", visitorGroupId, dtGroups, xmlWriter);

                //Write TeamSite Groups. Semicolon delimited
                WriteAssociateGroupValue("AssociateGroups", sCustomGroupIds, dtGroups, xmlWriter);
            }
            catch (Exception)
            {
                //unable to write associated group data 
            }

        }

        /// <summary>
        /// Writes the Title of the row whose ID equals iGroupID, or an empty value if there is
        /// none. The attribute is therefore always written. If several rows match, the last one
        /// wins.
        /// </summary>
        private void WriteGroupValue(string sAttributeName, int iGroupID, DataTable dtGroups, XmlWriter xmlWriter)
        {
            //We're trying to get actual group names for existing groups; if a group name can't be found, an empty value is written
            string sGroupName = null;
            if (dtGroups != null)
                foreach (DataRow dr in dtGroups.Rows)
                {
                    // The (int) cast requires the ID column to come back as an int.
                    if (((int)dr["ID"]) == iGroupID)
                    {
                        sGroupName = dr["Title"].ToString();
                    }
                }


            if (sGroupName != null)
            {
                xmlWriter.WriteAttributeString(sAttributeName, sGroupName);
            }
            else
            {
                xmlWriter.WriteAttributeString(sAttributeName, "");
            }
        }

        /// <summary>
        /// Turns a semicolon-separated id list into a list of titles, each followed by ';'. For
        /// example, "12;15;" with both ids found gives "A;B;". Ids with no matching row are
        /// skipped, and if none match, an empty value is written.
        /// </summary>
        private void WriteAssociateGroupValue(string sAttributeName, string iGroupIDs, DataTable dtGroups, XmlWriter xmlWriter)
        {
            //We're trying to get actual group names for existing groups; if no group names can be found, an empty value is written
            string sGroupName = null;
            if (!string.IsNullOrEmpty(iGroupIDs))
            {
                // Trailing semicolons are removed first so that Split gives no final empty entry,
                // which int.Parse would reject.
                iGroupIDs = iGroupIDs.Trim().TrimEnd(';');

                string[] groupList = iGroupIDs.Split(';');

                if (dtGroups != null)
                    foreach (string s in groupList)
                    {
                        // The output follows the order of the id list, so an id that appears twice
                        // in the list writes its title twice.
                        foreach (DataRow dr in dtGroups.Rows)
                        {
                            if (((int) dr["ID"]) == int.Parse(s))
                            {
                                sGroupName += dr["Title"].ToString() + ';';
                            }
                        }
                    }
            }

            if (sGroupName != null)
            {
                xmlWriter.WriteAttributeString(sAttributeName, sGroupName);
            }
            else
            {
                xmlWriter.WriteAttributeString(sAttributeName, "");
            }
        }

		/// <summary>
		/// Returns a dictionary which maps theme unique names to real names.
		/// Unique names are generated from file names, so returned dictionary actually maps file names to real names.
		/// </summary>
		private Dictionary<string, string> GetThemeUniqueToRealNameMap()
		{
			// Versions up to 2007 get an empty map, so the caller never writes SiteTheme in that
			// branch and no query runs.
			if (this.SharePointVersion.IsSharePoint2007OrEarlier)
			{
				return new Dictionary<string, string>();
			}

			DataTable dt = new DataTable("Themes");
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				// Selects the LeafName of every row with Type 0 under the _catalogs/theme folder
				// of the site that owns WebID.
				SqlCommand cmd = GetSqlCommand(@"select d.LeafName from Webs w, AllDocs d where w.Id = @WebID and d.SiteId = w.SiteId and d.DirName = '_catalogs/theme' and d.Type = 0", conn);
				cmd.Parameters.Add(new SqlParameter("WebID", WebID));
				SqlDataAdapter adapter = new SqlDataAdapter(cmd);
				adapter.Fill(dt);
			}
			Dictionary<string, string> dictionary = new Dictionary<string, string>(dt.Rows.Count);
			foreach (DataRow row in dt.Rows)
			{
				object obj = row["LeafName"];
				if (!(obj is DBNull))
				{
					string sFileName = obj.ToString();
					// The key is the hashed name from GetThemeUniqueNameFromFileName. This is the
					// form the theme name takes after DefTheme has been cut down in GetWebXML.
					string sUniqueName = GetThemeUniqueNameFromFileName(sFileName);
					string sRealName = Utils.GetFileNameFromPath(sFileName, false);
					// If two files hash to the same key, the first one read is kept and later ones
					// are ignored.
					if (!dictionary.ContainsKey(sUniqueName))
						dictionary.Add(sUniqueName, sRealName);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Builds "_catalogs/theme/" plus the file name, upper-cases it with the invariant culture,
		/// removes "THEMABLE/", and formats string.GetHashCode as uppercase hex. For example,
		/// "x.thmx" is hashed as "_CATALOGS/THEME/X.THMX".
		/// </summary>
		private static string GetThemeUniqueNameFromFileName(string sFileName)
		{
			string sFullThemePath = "_catalogs/theme/" + sFileName;
			return sFullThemePath.ToUpperInvariant().Replace("THEMABLE/", string.Empty).GetHashCode()
				.ToString("X", CultureInfo.InvariantCulture);
		}
        #endregion
    }

}
