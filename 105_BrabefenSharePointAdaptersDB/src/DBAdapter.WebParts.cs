/*
 * Converts web part rows read from a SharePoint content database into XML, and provides the
 * lookups that conversion needs. DeserializeWebPartDataRow first resolves the row's type ID
 * against an embedded type list and then against the site's web part gallery. It can fill in a
 * list view from the list template's view, then writes either a v2-style WebPart element or a v3
 * webPart element, depending on how the stored properties are encoded. Other methods read
 * personalizations, web and sub-web XML, and web names through the same connection string. The
 * type lists are held in adapter fields, and CurrentWebTemplate is filled lazily through GetWeb.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Brabefen.Data;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.DB;
using Brabefen.Utilities;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.Actions;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Brabefen.SharePoint.Adapters.Expert.IMigrationExpertReports
    {
        /// <summary>
        /// Writes one WebPart element for a web part row into xmlWriter. If the row's type ID
        /// resolves to no known type, nothing is written. There are two output shapes. If either
        /// property blob is in the compressed format, or the type is ListViewWebPart or
        /// ListFormWebPart, a v2 WebPart with flat child elements is written. In every other case
        /// the blobs are deserialized into property dictionaries, adjusted, and written under a v3
        /// webPart/data/properties tree.
        /// </summary>
        private void DeserializeWebPartDataRow(DataRow dr, string sWebPartId, XmlTextWriter xmlWriter)
        {
            byte[] perUserProperties = dr["tp_peruserproperties"] is DBNull ? null : (byte[])dr["tp_peruserproperties"];
            byte[] allUsersProperties = dr["tp_allusersproperties"] is DBNull ? null : (byte[])dr["tp_allusersproperties"];
            string webPartTypeId = dr["tp_WebPartTypeId"].ToString();
            // An unknown type ends processing here, so the row leaves no trace in the output.
            XmlNode webPartType = GetWebPartType(webPartTypeId);
            if (webPartType == null)
            {
                return;
            }
            bool isListViewWebPart = webPartType.Attributes["TypeName"].Value == "Microsoft.SharePoint.WebPartPages.ListViewWebPart";
            bool isXsltListViewWebPart = webPartType.Attributes["TypeName"].Value == "Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";
            string typeName = webPartType.Attributes["TypeName"].Value;
            string listTitle = (dr["ListTitle"] is DBNull ? null : dr["ListTitle"].ToString());
            // tp_View may hold either compressed bytes or text; the bytes are turned into an XML
            // string so later code only deals with strings.
            string viewXml = (dr["tp_View"] is DBNull ? null : (dr["tp_View"] is byte[] ? DecompressToXmlString((byte[])dr["tp_View"]) : dr["tp_View"].ToString()));
            string zoneId = (dr["tp_ZoneID"] is DBNull ? null : dr["tp_ZoneID"].ToString());
            int partOrder = (dr["tp_PartOrder"] is DBNull ? 0 : Convert.ToInt32(dr["tp_PartOrder"]));
            int viewFlags = (dr["tp_Flags"] is DBNull ? 0 : Convert.ToInt32(dr["tp_Flags"]));
            int baseViewId = (dr["tp_BaseViewID"] is DBNull ? 0 : Convert.ToInt32(dr["tp_BaseViewID"]));
            bool isIncluded = (dr["tp_IsIncluded"] is DBNull ? true : Convert.ToBoolean(dr["tp_IsIncluded"]));
            string listId = (dr["tp_ListID"] is DBNull ? null : dr["tp_ListID"].ToString());
            // The web part ID property is read only on versions after 2007, only when the column
            // exists, and only when the value is not DBNull. Because of the `as string` cast, a
            // non-string value also gives null.
            string webPartIdProperty = (!((base.SharePointVersion.IsSharePoint2007OrEarlier || !dr.Table.Columns.Contains("tp_WebPartIdProperty")) || dr["tp_WebPartIdProperty"] is DBNull) ? dr["tp_WebPartIdProperty"] as string : null);
            // A part counts as embedded only when its zone ID is "wpz", compared without regard to
            // case.
            bool isEmbedded = string.Equals(zoneId, "wpz", StringComparison.OrdinalIgnoreCase);
            string displayName = (dr["tp_DisplayName"] is DBNull ? null : dr["tp_DisplayName"].ToString());
            // Bit value 8 of tp_Flags marks the view as hidden. It later decides IsViewWebPart for
            // list view parts.
            bool isHiddenView = (viewFlags & 8L) > 0;
            // -1 means "no base template to report", so the BaseTemplateID element is written only
            // when the blog branch below sets a real value.
            int baseTemplateId = -1;
            // List view parts tied to a list can have their stored view filled in from the
            // matching view in the list's template. Blog webs get special handling first.
            if ((isXsltListViewWebPart || isListViewWebPart) && !string.IsNullOrEmpty(listId))
            {
                bool useListTemplate = true;
                if (CurrentWebTemplate.Equals("BLOG", StringComparison.InvariantCultureIgnoreCase))
                {
                    // On blog webs the list's server template is looked up directly. An exception
                    // here, such as for a missing list, is not caught in this method.
                    GetListBaseTemplateID(listId, out var listBaseTemplate, out var featureId);
                    if (base.SharePointVersion.IsSharePoint2007)
                    {
                        // On 2007, an empty view on a list with template 103 or 303 is not
                        // changed; the template number is recorded so it is emitted as
                        // BaseTemplateID.
                        if (string.IsNullOrEmpty(viewXml) && (listBaseTemplate == 103 || listBaseTemplate == 303))
                        {
                            baseTemplateId = listBaseTemplate;
                        }
                    }
                    else if (string.IsNullOrEmpty(viewXml) && base.SharePointVersion.IsSharePoint2010 && listBaseTemplate == 301)
                    {
                        // On 2010, an empty view on a template-301 list is kept empty instead of
                        // being filled from the template.
                        useListTemplate = false;
                    }
                }
                if (useListTemplate)
                {
                    // If the lookup fails or finds no matching view, this returns viewXml
                    // unchanged, so the assignment cannot lose the stored view.
                    viewXml = GetListViewXmlFromListTemplate(viewXml, listId, baseViewId);
                }
            }
            // This is the v2 path. It is taken when either blob begins with the compressed-XML
            // header, and for the two list part types even when their blobs are null.
            if (IsCompressedXML(perUserProperties, allUsersProperties) || typeName == "Microsoft.SharePoint.WebPartPages.ListViewWebPart" || typeName == "Microsoft.SharePoint.WebPartPages.ListFormWebPart")
            {
                xmlWriter.WriteStartElement("WebPart");
                xmlWriter.WriteAttributeString("ID", (sWebPartId != null ? sWebPartId : ""));
                xmlWriter.WriteAttributeString("Embedded", isEmbedded.ToString());
                // The default namespace is set to the v2 WebPart schema, so raw content written
                // later inherits it unless it resets the namespace itself.
                xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                xmlWriter.WriteAttributeString("xmlns", "http://schemas.microsoft.com/WebPart/v2");
                xmlWriter.WriteElementString("ZoneID", zoneId);
                xmlWriter.WriteElementString("PartOrder", partOrder.ToString());
                // IsIncluded is lower-cased, so it is written as "true" or "false".
                xmlWriter.WriteElementString("IsIncluded", isIncluded.ToString().ToLower());
                xmlWriter.WriteElementString("Assembly", webPartType.Attributes["Assembly"].Value);
                xmlWriter.WriteElementString("TypeName", webPartType.Attributes["TypeName"].Value);
                xmlWriter.WriteElementString("ViewFlags", viewFlags.ToString());
                xmlWriter.WriteElementString("SharePointSourceVersion", base.SharePointVersion.VersionNumberString);
                if (baseTemplateId != -1)
                {
                    xmlWriter.WriteElementString("BaseTemplateID", baseTemplateId.ToString());
                }
                xmlWriter.WriteElementString("DisplayName", displayName);

                if (isListViewWebPart)
                {
                    //Modify  XML to include mobile view property
                    xmlWriter.WriteStartElement("ListName", "http://schemas.microsoft.com/WebPart/v2/ListView");
                    xmlWriter.WriteValue(listTitle);
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("ListViewXml", "http://schemas.microsoft.com/WebPart/v2/ListView");
                    // The stored view body is wrapped in a View element whose Type, Scope and
                    // MobileView come from the flag bits. For example, flags 2048 with BaseViewID
                    // 1 give Type="Grid" BaseViewID="1". A null view becomes an empty body.
                    xmlWriter.WriteValue(string.Concat(new object[] { "<View Type=\"", GetViewType(viewFlags), "\" Hidden=\"TRUE\" Scope=\"", GetViewScope(viewFlags), "\" MobileView=\"", GetMobileViewProperty(viewFlags), "\" BaseViewID=\"", baseViewId, "\" >", viewXml ?? "", "</View>" }));
                    xmlWriter.WriteEndElement();

                    // IsViewWebPart is written only for base views 0 and 1 (and negative IDs). It
                    // is true only when the part has a display name and the hidden bit is clear.
                    if (baseViewId < 2)
                    {
                        if (string.IsNullOrEmpty(displayName))
                        {
                            xmlWriter.WriteElementString("IsViewWebPart", false.ToString());
                        }
                        else
                        {
                            xmlWriter.WriteElementString("IsViewWebPart", (isHiddenView ? false.ToString() : true.ToString()));
                        }
                    }
                }
                if (perUserProperties != null || allUsersProperties != null)
                {
                    // The compressed blobs are expanded to an XML document. The inner XML of its
                    // first node is copied raw, so its property elements become direct children of
                    // this WebPart. If the text is not valid XML, LoadXml throws and the exception
                    // leaves this method.
                    string compressedXml = DBAdapter.CompressedXmlReader.ReadCompressedXML(perUserProperties, allUsersProperties);
                    compressedXml = CorrectConnectionNodes(compressedXml);
                    XmlDocument webPartDocument = new XmlDocument();
                    webPartDocument.LoadXml(compressedXml);
                    if (webPartDocument.FirstChild != null)
                    {
                        xmlWriter.WriteRaw(webPartDocument.FirstChild.InnerXml);
                    }
                }
                else if (typeName == "Microsoft.SharePoint.WebPartPages.ListFormWebPart")
                {
                    xmlWriter.WriteStartElement("ListName", "http://schemas.microsoft.com/WebPart/v2/ListForm");
                    xmlWriter.WriteValue(listTitle);
                    xmlWriter.WriteEndElement();
                    // tp_Type values 4, 6 and 8 map to the display, edit and new form page types.
                    // Any other value writes no PageType element.
                    switch (Convert.ToInt32(dr["tp_Type"]))
                    {
                        case 4:
                            {
                                xmlWriter.WriteStartElement("PageType", "http://schemas.microsoft.com/WebPart/v2/ListForm");
                                xmlWriter.WriteValue("PAGE_DISPLAYFORM");
                                xmlWriter.WriteEndElement();
                                break;
                            }
                        case 6:
                            {
                                xmlWriter.WriteStartElement("PageType", "http://schemas.microsoft.com/WebPart/v2/ListForm");
                                xmlWriter.WriteValue("PAGE_EDITFORM");
                                xmlWriter.WriteEndElement();
                                break;
                            }
                        case 8:
                            {
                                xmlWriter.WriteStartElement("PageType", "http://schemas.microsoft.com/WebPart/v2/ListForm");
                                xmlWriter.WriteValue("PAGE_NEWFORM");
                                xmlWriter.WriteEndElement();
                                break;
                            }
                    }
                }
                // On 2010 and later, the stored web part ID is repeated as an ID child element, in
                // addition to the ID attribute taken from sWebPartId.
                if (base.SharePointVersion.IsSharePoint2010OrLater && !string.IsNullOrEmpty(webPartIdProperty))
                {
                    xmlWriter.WriteElementString("ID", webPartIdProperty);
                }
                xmlWriter.WriteEndElement();
                return;
            }
            // This is the v3 path. Both blobs are turned into name/value dictionaries. The code
            // below only changes allUsersProps, and only when it is not null.
            Dictionary<string, object> perUserProps = DBAdapter.ObjectCollectionDeserializer.DeserializeObjectData(perUserProperties);
            Dictionary<string, object> allUsersProps = DBAdapter.ObjectCollectionDeserializer.DeserializeObjectData(allUsersProperties);
            if (allUsersProps != null)
            {
                if (allUsersProps.ContainsKey("XmlDefinition"))
                {
                    XmlDocument viewDocument = new XmlDocument();
                    // The existing definition must parse as XML, or LoadXml throws and the row is
                    // not written.
                    viewDocument.LoadXml((string)allUsersProps["XmlDefinition"]);
                    if (string.IsNullOrEmpty(viewDocument.FirstChild.GetAttributeValueAsString("Type")))
                    {
                        XmlAttribute typeAttribute = viewDocument.CreateAttribute("Type");
                        typeAttribute.Value = "HTML";
                        viewDocument.FirstChild.Attributes.Append(typeAttribute);
                        allUsersProps["XmlDefinition"] = viewDocument.InnerXml;
                    }
                    // Whatever was stored, XmlDefinition ends up as a View wrapper built from this
                    // row's flags, base view ID and view body. The view body may have been filled
                    // from the list template above.
                    allUsersProps["XmlDefinition"] = string.Concat(new object[] { "<View Type=\"", GetViewType(viewFlags), "\" Hidden=\"TRUE\" Scope=\"", GetViewScope(viewFlags), "\" MobileView=\"", GetMobileViewProperty(viewFlags), "\"   BaseViewID=\"", baseViewId, "\" >", viewXml ?? "", "</View>" });
                }
                else
                {
                    allUsersProps.Add("XmlDefinition", string.Concat(new object[] { "<View Type=\"", GetViewType(viewFlags), "\" Hidden=\"TRUE\" Scope=\"", GetViewScope(viewFlags), "\" MobileView=\"", GetMobileViewProperty(viewFlags), "\"  BaseViewID=\"", baseViewId, "\" >", viewXml ?? "", "</View>" }));
                }
                if (allUsersProps.ContainsKey("ViewFlags"))
                {
                    // ViewFlags is stored as a long, whether it replaces an existing entry or is
                    // added.
                    allUsersProps["ViewFlags"] = (long)viewFlags;
                }
                else
                {
                    allUsersProps.Add("ViewFlags", (long)viewFlags);
                }
                // On 2013 and later, an RSS aggregator part that has no list ID loses any ListName
                // property, so no list binding is written out for it.
                if (typeName.Equals("Microsoft.SharePoint.Portal.WebControls.RSSAggregatorWebPart", StringComparison.InvariantCultureIgnoreCase) && base.SharePointVersion.IsSharePoint2013OrLater && string.IsNullOrEmpty(listId) && allUsersProps.ContainsKey("ListName"))
                {
                    allUsersProps.Remove("ListName");
                }
                // On 2013 and later, a part bound to a list gets ListId and a braced ListName, for
                // example "{" + id + "}". Values already present are kept and never overwritten.
                if (base.SharePointVersion.IsSharePoint2013OrLater && !string.IsNullOrEmpty(listId))
                {
                    if (!allUsersProps.ContainsKey("ListId"))
                    {
                        allUsersProps.Add("ListId", listId);
                    }
                    if (!allUsersProps.ContainsKey("ListName"))
                    {
                        allUsersProps.Add("ListName", string.Concat("{", listId, "}"));
                    }
                }
            }
            // The outer WebPart element carries row-level placement data. The part's own
            // definition is nested below it in the v3 schema. The four WriteEndElement calls at
            // the end close properties, data, webPart and WebPart, in that order.
            xmlWriter.WriteStartElement("WebPart");
            xmlWriter.WriteAttributeString("ID", (sWebPartId ?? ""));
            xmlWriter.WriteAttributeString("Embedded", isEmbedded.ToString());
            xmlWriter.WriteElementString("ZoneID", zoneId);
            xmlWriter.WriteElementString("PartOrder", partOrder.ToString());
            xmlWriter.WriteElementString("IsIncluded", isIncluded.ToString().ToLower());

            // On 2010 and later, the stored web part ID is written as an ID child element, just as
            // on the v2 path.
            if (base.SharePointVersion.IsSharePoint2010OrLater && !string.IsNullOrEmpty(webPartIdProperty))
            {
                xmlWriter.WriteElementString("ID", webPartIdProperty);
            }

            xmlWriter.WriteStartElement("webPart", "http://schemas.microsoft.com/WebPart/v3");
            xmlWriter.WriteStartElement("metaData");
            xmlWriter.WriteStartElement("type");
            // The type is written as "TypeName,Assembly" from the resolved type node.
            xmlWriter.WriteAttributeString("name", webPartType.Attributes["TypeName"].Value + "," + webPartType.Attributes["Assembly"].Value);
            xmlWriter.WriteEndElement();

            //check for sandbox
            if (dr.Table.Columns.Contains("tp_SolutionId") &&
                !string.IsNullOrEmpty(dr["tp_SolutionId"].ToString()))
            {
                xmlWriter.WriteStartElement("Solution");
                xmlWriter.WriteAttributeString("SolutionId", dr["tp_SolutionId"].ToString());
                xmlWriter.WriteAttributeString("xmlns", "http://schemas.microsoft.com/sharepoint/");
                xmlWriter.WriteEndElement();
            }

            // A stored ImportErrorMessage is used if there is one; otherwise a fixed default
            // message is written.
            xmlWriter.WriteElementString("importErrorMessage", (allUsersProps != null && allUsersProps.ContainsKey("ImportErrorMessage") ? allUsersProps["ImportErrorMessage"].ToString() : "Cannot import web part."));
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("data");
            xmlWriter.WriteStartElement("properties");
            // Per-user properties are written before all-users properties, both inside the same
            // properties element.
            DBAdapter.ObjectCollectionDeserializer.WriteOutProps(perUserProps, xmlWriter);
            DBAdapter.ObjectCollectionDeserializer.WriteOutProps(allUsersProps, xmlWriter);
            // An XSLT list view part with a non-empty display name also gets an explicit boolean
            // IsViewWebPart property set to true.
            if (isXsltListViewWebPart && dr["tp_DisplayName"] != DBNull.Value && !string.IsNullOrEmpty(dr["tp_DisplayName"] as string))
            {
                xmlWriter.WriteStartElement("property");
                xmlWriter.WriteAttributeString("name", "IsViewWebPart");
                xmlWriter.WriteAttributeString("type", typeof(bool).ToString());
                xmlWriter.WriteValue(true.ToString());
                xmlWriter.WriteEndElement();
            }
            // An XSLT list view part with no stored properties at all has no dictionaries to
            // write. Its ListName, ListId and XmlDefinition are therefore built from the row. This
            // View wrapper has no Scope or MobileView attributes.
            if (isXsltListViewWebPart && perUserProperties == null && allUsersProperties == null)
            {
                xmlWriter.WriteStartElement("property");
                xmlWriter.WriteAttributeString("name", "ListName");
                xmlWriter.WriteAttributeString("type", typeof(string).ToString());
                xmlWriter.WriteValue("{" + listId + "}");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("property");
                xmlWriter.WriteAttributeString("name", "ListId");
                xmlWriter.WriteAttributeString("type", typeof(Guid).ToString());
                xmlWriter.WriteValue(listId);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("property");
                xmlWriter.WriteAttributeString("name", "XmlDefinition");
                xmlWriter.WriteAttributeString("type", typeof(string).ToString());
                xmlWriter.WriteValue(string.Concat(new object[] { "<View Type=\"", GetViewType(viewFlags), "\" Hidden=\"TRUE\" BaseViewID=\"", baseViewId, "\" >", (viewXml != null ? viewXml : string.Empty), "</View>" }));
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Adds an empty namespace declaration to the exact opening tags &lt;ConnectionID&gt; and
        /// &lt;Connections&gt;. When the XML is copied into the v2 WebPart element, these nodes
        /// then stay in no namespace instead of taking on its default namespace. Tags that already
        /// have attributes do not match and are left unchanged.
        /// </summary>
        private string CorrectConnectionNodes(string wppNode)
        {
            wppNode = wppNode.Replace("<ConnectionID>", "<ConnectionID xmlns=\"\">");
            wppNode = wppNode.Replace("<Connections>", "<Connections xmlns=\"\">");
            return wppNode;
        }

        /// <summary>
        /// Looks up the list's template and feature ID, then fills in the view from that template.
        /// Any exception is swallowed and the input view is returned unchanged. This includes the
        /// ArgumentOutOfRangeException raised when the list does not exist.
        /// </summary>
        private string GetListViewXmlFromListTemplate(string sViewXml, string sListID, int iDesiredBaseViewID)
        {
            if (string.IsNullOrEmpty(sListID))
            {
                return sViewXml;
            }
            try
            {
                GetListBaseTemplateID(sListID, out var baseTemplate, out var featureId);
                sViewXml = GetListViewXmlFromListTemplate(sViewXml, baseTemplate, featureId, iDesiredBaseViewID);
            }
            catch
            {
                return sViewXml;
            }
            return sViewXml;
        }

        /// <summary>
        /// Finds the first view in the template's view XML whose BaseViewID equals
        /// iDesiredBaseViewID. If the stored view is empty, that view's inner XML is returned.
        /// Otherwise each child element the stored view lacks, matched by name, is copied in from
        /// the template view. For example, a stored Query together with a template view holding
        /// Query, ViewFields and RowLimit gives the stored Query plus the template's ViewFields and
        /// RowLimit. If nothing matches or anything throws, the input is returned.
        /// </summary>
        private string GetListViewXmlFromListTemplate(string sViewXml, int iListTemplateID, string featureId, int iDesiredBaseViewID)
        {
            // A negative template ID means no template is known, so the view is returned
            // unchanged.
            if (iListTemplateID < 0)
            {
                return sViewXml;
            }
            try
            {
                SPListTemplate listTemplate = FindTemplateByID(iListTemplateID, featureId);
                XmlNodeList templateViews = listTemplate.ViewXML.SelectNodes("//Views/View");
                foreach (XmlNode templateView in templateViews)
                {
                    int baseViewId = 0;
                    if (templateView.Attributes["BaseViewID"] != null && int.TryParse(templateView.Attributes["BaseViewID"].Value, out baseViewId) && baseViewId == iDesiredBaseViewID)
                    {
                        if (string.IsNullOrEmpty(sViewXml))
                        {
                            return templateView.InnerXml;
                        }
                        XmlNode viewNode = null;
                        // A bare view body is wrapped in a View element so it can be parsed as a
                        // single node. Only the inner XML is returned, so the outer View element
                        // is dropped either way. The caller adds its own View wrapper.
                        if (!sViewXml.StartsWith("<View ", StringComparison.OrdinalIgnoreCase))
                        {
                            viewNode = XmlUtility.StringToXmlNode(string.Concat("<View>", sViewXml, "</View>"));
                        }
                        else
                        {
                            viewNode = XmlUtility.StringToXmlNode(sViewXml);
                        }
                        foreach (XmlNode childNode in templateView)
                        {
                            // A child is copied only if the stored view has no element with the
                            // same name. Stored settings always win over template defaults.
                            if (viewNode.SelectSingleNode(string.Concat("./", childNode.Name)) != null)
                            {
                                continue;
                            }
                            XmlUtility.CloneXMLNodeInto(childNode, viewNode, false);
                        }
                        return viewNode.InnerXml;
                    }
                }
            }
            catch
            {
                return sViewXml;
            }
            return sViewXml;
        }

        /// <summary>
        /// Reads a list's server template and feature ID for the current web. On 2003 only the
        /// template is read, and featureId is null. On later versions a missing list throws
        /// ArgumentOutOfRangeException. A DBNull feature ID becomes an empty string through
        /// ToString.
        /// </summary>
        private void GetListBaseTemplateID(string sListID, out int baseTemplate, out string featureId)
        {
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                sqlConnection.Open();
                if (base.SharePointVersion.IsSharePoint2003)
                {
                    using (SqlCommand sqlCommand = GetSqlCommand("select tp_ServerTemplate from Lists where tp_WebId = @WebID and tp_ID = @ListID", sqlConnection))
                    {
                        sqlCommand.Parameters.Add(new SqlParameter("WebID", WebID));
                        sqlCommand.Parameters.Add(new SqlParameter("ListID", sListID));
                        // ExecuteScalar returns the first column of the first row. The direct cast
                        // needs a row to exist and the value to be an int.
                        baseTemplate = (int)sqlCommand.ExecuteScalar();
                    }
                    featureId = null;
                }
                else
                {
                    DataTable dataTable = new DataTable("ListTemplate");
                    using (SqlCommand sqlCommand = GetSqlCommand("select tp_ServerTemplate, tp_FeatureId from Lists where tp_WebId = @WebID and tp_ID = @ListID", sqlConnection))
                    {
                        sqlCommand.Parameters.Add(new SqlParameter("WebID", WebID));
                        sqlCommand.Parameters.Add(new SqlParameter("ListID", sListID));
                        using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        {
                            sqlDataAdapter.Fill(dataTable);
                        }
                    }
                    if (dataTable.Rows.Count == 0)
                    {
                        throw new ArgumentOutOfRangeException("No list with the specified ID exists");
                    }
                    DataRow item = dataTable.Rows[0];
                    baseTemplate = (int)item["tp_ServerTemplate"];
                    featureId = item["tp_FeatureId"].ToString();
                }
            }
        }

        /// <summary>
        /// Maps view flags to a view type name. Checks run in a fixed order and the first match
        /// wins. For example, flags 524288 + 2048 give "Calendar", not "Grid". Flags with no tested
        /// bit give "Html".
        /// </summary>
        public string GetViewType(int iType)
        {
            if ((iType & 524288) > 0)
            {
                return "Calendar";
            }
            if ((iType & 131072) > 0)
            {
                return "Chart";
            }
            if ((iType & 67108864) > 0)
            {
                return "Gantt";
            }
            // 8193 is 8192 + 1, so "Recurrence" needs both of those bits set, not just one.
            if ((iType & 8193) >= 8193)
            {
                return "Recurrence";
            }
            if ((iType & 2048) > 0)
            {
                return "Grid";
            }
            return "Html";
        }

        /// <summary>
        /// Returns "True" when bit 8388608 is set, and an empty string otherwise. That is why the
        /// View wrappers above can carry MobileView="".
        /// </summary>
        private string GetMobileViewProperty(int iFlag)
        {
            if ((iFlag & 8388608) > 0)
            {
                return "True";
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true if either blob is at least two bytes long and begins with the bytes 1 and
        /// 5. Two null blobs give false.
        /// </summary>
        private bool IsCompressedXML(byte[] perUserProperties, byte[] allUserProperties)
        {
            if ((perUserProperties == null || perUserProperties.Length < 2 || perUserProperties[0] != 1 || perUserProperties[1] != 5) && (allUserProperties == null || allUserProperties.Length < 2 || allUserProperties[0] != 1 || allUserProperties[1] != 5))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves a type ID to a WebPart node. It first looks in the embedded standard list, then
        /// in the site gallery, comparing against the lower-cased ID. Any exception from either
        /// lookup gives null, which makes DeserializeWebPartDataRow skip the row.
        /// </summary>
        private XmlNode GetWebPartType(string sTypeId)
        {
            XmlNode xmlNodes = null;
            try
            {
                if (StandardWebPartTypes != null)
                {
                    xmlNodes = StandardWebPartTypes.SelectSingleNode(string.Concat("//WebPart[@TypeId='", sTypeId.ToLower(), "']"));
                }
                if (xmlNodes == null)
                {
                    xmlNodes = WebPartTypesInGallery.SelectSingleNode(string.Concat("//WebPart[@TypeId='", sTypeId.ToLower(), "']"));
                }
            }
            catch
            {
                xmlNodes = null;
            }
            return xmlNodes;
        }

        /// <summary>
        /// Loads the embedded WebPartTypeIds.xml resource once, on first access, and keeps it in
        /// m_webPartTypes for the life of the adapter.
        /// </summary>
        private XmlNode StandardWebPartTypes
        {
            get
            {
                if (m_webPartTypes == null)
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(typeof(DBAdapter), "WebPartTypeIds.xml");
                    using (TextReader streamReader = new StreamReader(manifestResourceStream))
                    {
                        m_webPartTypes = XmlUtility.StringToXmlNode(streamReader.ReadToEnd());
                    }
                }
                return m_webPartTypes;
            }
        }

        /// <summary>
        /// The gallery XML is rebuilt from the database on every access unless
        /// m_bCachingWebPartGallery is set and a copy is already held.
        /// </summary>
        private XmlNode WebPartTypesInGallery
        {
            get
            {
                if (m_WebPartTypesInGallery == null || !m_bCachingWebPartGallery)
                {
                    m_WebPartTypesInGallery = XmlUtility.StringToXmlNode(GetWebPartsInGallery());
                }
                return m_WebPartTypesInGallery;
            }
        }

        /// <summary>
        /// Builds a WebPartGallery XML document from the items in the site's list titled "Web Part
        /// Gallery". The first such list is used if there are several. It returns null when there
        /// is no such list or the list has no items. The SqlDataAdapter.Fill calls open and close
        /// the connections themselves, so no Open call is needed here.
        /// </summary>
        private string GetWebPartsInGallery()
        {
            string typesQuery;
            string galleryQuery = "SELECT L.tp_ID AS GalleryListId FROM Lists L JOIN Webs W ON L.tp_WebId = W.Id WHERE W.SiteId = @SiteID AND L.tp_Title = 'Web Part Gallery'";
            DataTable dataTable = new DataTable("Web part gallery list");
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                using (SqlCommand sqlCommand = GetSqlCommand(galleryQuery, sqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("SiteID", SiteID));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                    {
                        sqlDataAdapter.Fill(dataTable);
                    }
                }
            }
            if (dataTable.Rows.Count <= 0)
            {
                return null;
            }
            string galleryListId = dataTable.Rows[0]["GalleryListId"].ToString();
            DataTable typesTable = new DataTable("Web part types");
            using (SqlConnection typesConnection = new SqlConnection(ConnectionString))
            {
                // On 2013 and later the items are read from AllUserData and include FileType and
                // Category. Earlier versions read from userData, and add those two columns only on
                // 2007 and later.
                if (base.SharePointVersion.IsSharePoint2013OrLater)
                {
                    typesQuery = "SELECT nvarchar9 as WebPartName, nvarchar8 as Assembly, nvarchar7 as Title, nvarchar10 as Image, ntext2 as Description, nvarchar3 as FileType, nvarchar11 as Category FROM AllUserData WHERE tp_ListId = @ListID";
                }
                else
                {
                    typesQuery = "SELECT nvarchar9 as WebPartName, nvarchar8 as Assembly, nvarchar7 as Title, nvarchar10 as Image, ntext2 as Description " + (base.SharePointVersion.IsSharePoint2007OrLater ? ", nvarchar3 as FileType, nvarchar11 as Category " : "") + " FROM userData WHERE tp_ListId = @ListID";
                }
                using (SqlCommand typesCommand = GetSqlCommand(typesQuery, typesConnection))
                {
                    typesCommand.Parameters.Add(new SqlParameter("ListID", galleryListId));
                    using (SqlDataAdapter typesAdapter = new SqlDataAdapter(typesCommand))
                    {
                        typesAdapter.Fill(typesTable);
                    }
                }
            }
            if (typesTable.Rows.Count <= 0)
            {
                return null;
            }
            StringWriter stringWriter = new StringWriter(new StringBuilder());
            XmlWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            MD5 md5 = new MD5CryptoServiceProvider();
            xmlTextWriter.WriteStartElement("WebPartGallery");
            foreach (DataRow row in typesTable.Rows)
            {
                xmlTextWriter.WriteStartElement("WebPart");
                xmlTextWriter.WriteAttributeString("TypeName", row["WebPartName"].ToString());
                xmlTextWriter.WriteAttributeString("Assembly", row["Assembly"].ToString());
                xmlTextWriter.WriteAttributeString("Title", row["Title"].ToString());
                xmlTextWriter.WriteAttributeString("Description", row["Description"].ToString());
                xmlTextWriter.WriteAttributeString("Image", row["Image"].ToString());
                // The TypeId is the MD5 hash of the UTF-16 string "Assembly|TypeName". The 16-byte
                // hash exactly fills a Guid. Guid.ToString gives lower-case hex, which matches the
                // lower-cased ID that GetWebPartType searches for.
                xmlTextWriter.WriteAttributeString("TypeId", new Guid(md5.ComputeHash(Encoding.Unicode.GetBytes(string.Concat(row["Assembly"], "|", row["WebPartName"])))).ToString());
                if (base.SharePointVersion.IsSharePoint2007OrLater)
                {
                    xmlTextWriter.WriteAttributeString("FileType", row["FileType"].ToString());
                    xmlTextWriter.WriteAttributeString("Category", row["Category"].ToString());
                }
                else
                {
                    // Versions before 2007 have no FileType column, so every part is labelled
                    // "DWP".
                    xmlTextWriter.WriteAttributeString("FileType", "DWP");
                }
                xmlTextWriter.WriteEndElement();
            }
            xmlTextWriter.WriteEndElement();
            xmlTextWriter.Flush();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Writes a WebPart element holding the row's values. It is followed, when given, by
        /// personalization XML copied in raw, unchanged and unchecked.
        /// </summary>
        private void WriteWebPartRow(DataRow wpRow, string sPersonalizationsXml, XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("WebPart");
            WriteDataRowValues(wpRow, xmlWriter);
            if (sPersonalizationsXml != null)
            {
                xmlWriter.WriteRaw(sPersonalizationsXml);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Returns the per-user personalization rows for one web part on one page as a
        /// Personalizations element, with one PersonalizedWebPart child per row. It returns an
        /// empty string when there are none. A Deleted column is added to the query on all versions
        /// except 2003.
        /// </summary>
        private string GetWebPartPersonalizations(string sWebPartPageDocumentId, string sWebPartId)
        {
            string sQueryBody = "tp_UserID as UserID, tp_PartOrder as PartOrder, tp_ZoneID as ZoneID, tp_IsIncluded as IsIncluded, tp_FrameState as FrameState, tp_PerUserProperties as UserProperties FROM Personalization WHERE (tp_PageUrlID = @PageId) and (tp_WebPartID = @WebPartId)";
            DataTable dataTable = new DataTable("Personalized web parts");
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                using (SqlCommand sqlCommand = GetSqlCommand((base.SharePointVersion.IsSharePoint2003 ? "SELECT " : "SELECT tp_Deleted AS Deleted, ") + sQueryBody, sqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("PageId", sWebPartPageDocumentId));
                    sqlCommand.Parameters.Add(new SqlParameter("WebPartId", sWebPartId));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                    {
                        sqlDataAdapter.Fill(dataTable);
                    }
                }
            }
            if (dataTable.Rows.Count <= 0)
            {
                return "";
            }
            StringWriter stringWriter = new StringWriter(new StringBuilder());
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            xmlTextWriter.WriteStartElement("Personalizations");
            foreach (DataRow row in dataTable.Rows)
            {
                xmlTextWriter.WriteStartElement("PersonalizedWebPart");
                WriteDataRowValues(row, xmlTextWriter);
                xmlTextWriter.WriteEndElement();
            }
            xmlTextWriter.WriteEndElement();
            return stringWriter.ToString();
        }

        /// <summary>
        /// If the template has not been read yet, GetWeb(false) is called and whatever
        /// m_sCurrentWebTemplate holds afterwards is returned. If it is still null, the web query
        /// runs again on the next access.
        /// </summary>
        protected string CurrentWebTemplate
        {
            get
            {
                if (m_sCurrentWebTemplate == null)
                {
                    GetWeb(false);
                }
                return m_sCurrentWebTemplate;
            }
        }

        /// <summary>
        /// Writes the sub-webs of the current web through GetSubWebsXML and returns the result as
        /// an XML string.
        /// </summary>
        public string GetSubWebs()
        {
            StringWriter stringWriter = new StringWriter(new StringBuilder(1024));
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            GetSubWebsXML(xmlTextWriter);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Reads the current web's row and returns it as a Web element. Full XML adds the creator's
        /// login and the latest list modification date. On 2003 portals, InheritSecurity comes from
        /// CatDef. If the query does not return exactly one row, an exception is thrown.
        /// </summary>
        public string GetWeb(bool bFetchFullXml)
        {
            StringWriter stringWriter = new StringWriter(new StringBuilder(1024));
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            DataTable dataTable = new DataTable("Webs");
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                StringBuilder stringBuilder = new StringBuilder(1000);
                stringBuilder.Append("Select *, ");
                if (bFetchFullXml)
                {
                    stringBuilder.Append("(select tp_Login from UserInfo u where u.tp_SiteID = w.SiteId and u.tp_ID = w.Author) as CreatedBy, ");
                    stringBuilder.Append(GetFieldSelectForWebLastItemModifiedDate("w") + ", ");
                }
                if (base.SharePointVersion.IsSharePoint2003 && IsPortal)
                {
                    stringBuilder.Append("(Select InheritSecurity from CatDef where CatId=@WebID) as InheritSecurity, ");
                }
                // RoleDefWebId comes from the Perms row for the web's scope on 2007 and later.
                // Earlier versions use FirstUniqueAncestorWebId under the same alias.
                if (base.SharePointVersion.IsSharePoint2007OrLater)
                {
                    stringBuilder.Append("(Select RoleDefWebId from Perms p where w.ScopeId=p.ScopeId)");
                }
                else
                {
                    stringBuilder.Append("FirstUniqueAncestorWebId");
                }
                // UniqueRequestAccessEmail is taken from the web that FirstUniqueAncestorWebId
                // points to, not from the current web.
                stringBuilder.Append(" as RoleDefWebId, (Select RequestAccessEmail from Webs w2 where w.FirstUniqueAncestorWebId=w2.Id) as UniqueRequestAccessEmail from Webs w where ID = @WebID");
                using (SqlCommand sqlCommand = GetSqlCommand(stringBuilder.ToString(), sqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("WebID", WebID));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                    {
                        sqlDataAdapter.Fill(dataTable);
                    }
                }
            }
            if (dataTable.Rows.Count != 1)
            {
                throw new Exception("Could not find the given web");
            }
            xmlTextWriter.WriteStartElement("Web");
            GetWebXML(dataTable.Rows[0], xmlTextWriter, bFetchFullXml, SiteID);
            xmlTextWriter.WriteEndElement();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Returns a subquery column named LastItemModifiedDate for the given Webs alias. On 2007
        /// and earlier it takes MAX(tp_Modified) over Lists. Later versions take MAX(Modified) over
        /// AllListsAux, through a cross apply from AllLists. For example, "w" gives a subquery
        /// filtered on w.Id.
        /// </summary>
        private string GetFieldSelectForWebLastItemModifiedDate(string webTableName)
        {
            if (base.SharePointVersion.IsSharePoint2007OrEarlier)
            {
                return string.Format("(SELECT MAX(l.tp_Modified) FROM Lists l WHERE l.tp_WebId = {0}.Id) as LastItemModifiedDate", webTableName);
            }
            return string.Format("(select MAX(lx.Modified) from AllLists l cross apply AllListsAux lx where l.tp_WebId = {0}.Id) as LastItemModifiedDate", webTableName);
        }

        /// <summary>
        /// Looks up a web's FullUrl by ID. The name comes from Utils.GetNameFromURL, and the
        /// server-relative URL is FullUrl with a leading slash added. For example, "sites/a/b"
        /// gives "/sites/a/b". If there is not exactly one row, it throws when bThrowException is
        /// set; otherwise both outputs are set to null.
        /// </summary>
        private void GetWebNameAndUrl(string sWebID, out string sWebName, out string sWebServerRelativeUrl, bool bThrowException)
        {
            StringWriter stringWriter = new StringWriter(new StringBuilder(1024));
            new XmlTextWriter(stringWriter);
            DataTable dataTable = new DataTable("Webs");
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                sqlConnection.Open();
                using (SqlCommand sqlCommand = GetSqlCommand("select FullUrl from webs where ID = @WebID", sqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("WebID", sWebID));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                    {
                        sqlDataAdapter.Fill(dataTable);
                    }
                }
            }
            if (dataTable.Rows.Count != 1)
            {
                if (bThrowException)
                {
                    throw new Exception("Could not find the given web");
                }
                sWebName = null;
                sWebServerRelativeUrl = null;
            }
            else
            {
                sWebName = Utils.GetNameFromURL(dataTable.Rows[0]["FullUrl"].ToString());
                sWebServerRelativeUrl = string.Concat("/", dataTable.Rows[0]["FullUrl"].ToString());
            }
        }
    }
}
