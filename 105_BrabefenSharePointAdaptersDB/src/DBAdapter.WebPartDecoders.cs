/*
 * Decodes the two stored forms of web part data: property bags written by ObjectStateFormatter,
 * and a compact binary XML stream in which names are two-byte tokens. WebPartNameTable is a
 * process-wide dictionary of 150 predefined strings indexed by token. Both
 * ObjectCollectionDeserializer (for property keys) and CompressedXmlReader (for element, attribute
 * and namespace names) resolve tokens through it. ObjectCollectionDeserializer turns the
 * formatter's flat object array into a name-to-value dictionary and can write that dictionary out
 * as property elements. CompressedXmlReader is a forward-only XmlReader over a personal and a
 * global byte stream, read in that order. The enums at the end give names to bit values found in
 * stored view, group and site settings.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Web.UI;
using System.Text;

using System.Reflection;
using System.Data.SqlClient;

using Brabefen.Connectivity;
using Brabefen.Core;

using Brabefen.Utilities;

using Brabefen.SharePoint.Common;

namespace Brabefen.SharePoint.Adapters.DB
{
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Brabefen.SharePoint.Adapters.Expert.IMigrationExpertReports
	{
        #region Inner Classes

        /// <summary>
        /// XmlNameTable that atomizes strings, so equal names share one instance. It also maps each
        /// predefined string to its token, so tokens in stored data and names in code resolve to
        /// the same string objects.
        /// </summary>
        private class WebPartNameTable : XmlNameTable
		{
			/// <summary>
			/// Shared by every instance and guarded by a lock only on writes. Keys are the strings
			/// themselves and values are StringEntry objects, so a lookup by content returns the
			/// first instance stored.
			/// </summary>
			private static Hashtable _table = new Hashtable();
			/// <summary>
			/// Token-to-string array with one slot per predefined token, 0 to 149; it must be large
			/// enough for the highest index passed to AddPredefinedString.
			/// </summary>
			private static string[] predefinedStrings = new string[150];

			public class StringEntry
			{
				/// <summary>
				/// 0xffff marks a string added at run time rather than one of the predefined
				/// tokens; it is the same value that ReadPredefinedString treats as "inline string
				/// follows".
				/// </summary>
				public readonly ushort _predefinedConstant;
				public readonly string _s;
				
				public StringEntry(string s)
				{
					_s = s;
					_predefinedConstant = 0xffff;
				}
				
				public StringEntry(string s, ushort predefinedConstant) : this(s)
				{
					_predefinedConstant = predefinedConstant;
				}			
			}	
			
			/// <summary>
			/// Static initializers run in textual order, so _table and predefinedStrings already
			/// exist when this constructor runs; moving this field above them would make
			/// AddPredefinedString hit null collections.
			/// </summary>
			static private WebPartNameTable m_table = new WebPartNameTable();
			
			public static WebPartNameTable GlobalNameTable()
			{
				return m_table;
			}
			
			/// <summary>
			/// Each index is the token value found in stored data, so changing, reordering or
			/// removing an entry changes how existing data decodes. New entries must take the next
			/// free index and grow predefinedStrings to match.
			/// </summary>
			private WebPartNameTable() 

			{
				AddPredefinedString(0, @"http://schemas.microsoft.com/WebPart/v2");
				AddPredefinedString(1,@"Dir");
				AddPredefinedString(2,@"Description");
				AddPredefinedString(3,@"Encoding");
				AddPredefinedString(4,@"Title");
				AddPredefinedString(5,@"WebPart");
				AddPredefinedString(6,@"IsIncluded");
				AddPredefinedString(7,@"Zone");
				AddPredefinedString(8,@"ZoneID");
				AddPredefinedString(9,@"PartOrder");
				AddPredefinedString(10,@"NumberLimit");
				AddPredefinedString(11,@"FrameState");
				AddPredefinedString(12,@"Height");
				AddPredefinedString(13,@"Width");
				AddPredefinedString(14,@"Toolbar");
				AddPredefinedString(15,@"ContentLink");
				AddPredefinedString(16,@"DisplayName");
				AddPredefinedString(17,@"DataFields");
				AddPredefinedString(18,@"DataQuery");
				AddPredefinedString(19,@"XSLLink");
				AddPredefinedString(20,@"XSL");
				AddPredefinedString(21,@"AllowRemove");
				AddPredefinedString(22,@"AllowMinimize");
				AddPredefinedString(23,@"IsVisible");
				AddPredefinedString(24,@"Namespace");
				AddPredefinedString(25,@"ViewFlag");
				AddPredefinedString(26,@"DetailLink");
				AddPredefinedString(27,@"HelpLink");
				AddPredefinedString(28,@"PartStorage");
				AddPredefinedString(29,@"xsl:stylesheet xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:x=""http://schemas.microsoft.com/sharepoint/dsp"" version=""1.0"" exclude-result-prefixes=""xsl msxsl ddwrt"" xmlns:ddwrt=""http://schemas.microsoft.com/WebParts/v2/DataView/runtime"" xmlns:asp=""http://schemas.microsoft.com/ASPNET/20"" xmlns:__designer=""http://schemas.microsoft.com/WebParts/v2/DataView/designer"" xmlns:msxsl=""urn:schemas-microsoft-com:xslt""");
				AddPredefinedString(30,@"xsl:stylesheet xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:x=""http://schemas.microsoft.com/sharepoint/dsp"" version=""1.0"" exclude-result-prefixes=""xsl msxsl ddwrt"" xmlns:ddwrt=""http://schemas.microsoft.com/WebParts/v2/DataView/runtime"" xmlns:asp=""http://schemas.microsoft.com/ASPNET/20"" xmlns:__designer=""http://schemas.microsoft.com/WebParts/v2/DataView/designer"" xmlns:msxsl=""urn:schemas-microsoft-com:xslt"" xmlns:SharePoint=""Microsoft.SharePoint.WebControls"" xmlns:ddwrt2=""urn:frontpage:internal"">");
				AddPredefinedString(31,@"PartImageSmall");
				AddPredefinedString(32,@"PartImageLarge");
				AddPredefinedString(33,@"Assembly");
				AddPredefinedString(34,@"TypeName");
				AddPredefinedString(35,@"SelectParameters xmlns=""http://schemas.microsoft.com/WebPart/v2/DataSource/Runtime"">");
				AddPredefinedString(36,@"UpdateParameters xmlns=""http://schemas.microsoft.com/WebPart/v2/DataSource/Runtime"">");
				AddPredefinedString(37,@"FrameType");
				AddPredefinedString(38,@"Connections");
				AddPredefinedString(39,@"MissingAssembly");
				AddPredefinedString(40,@"Name");
				AddPredefinedString(41,"");
				AddPredefinedString(42,@"xmlns");
				AddPredefinedString(43,@"AllowZoneChange");
				AddPredefinedString(44,@"ParamBindings");
				AddPredefinedString(45,@"FireInitialRow");
				AddPredefinedString(46,@"datatable_name xmlns=""""");
				AddPredefinedString(47,@"ImageLink");
				AddPredefinedString(48,@"NoDefaultStyle=""""");
				AddPredefinedString(49,@"data_row xmlns=""""");
				AddPredefinedString(50,@"PostData");
				AddPredefinedString(51,@"Tags");
				AddPredefinedString(52,@"TagIndexes");
				AddPredefinedString(53,@"RenderTags");
				AddPredefinedString(54,@"RenderTagIndexes");
				AddPredefinedString(55,@"LastUpdated");
				AddPredefinedString(56,@"RefreshInterval");
				AddPredefinedString(57,@"LastCached");
				AddPredefinedString(58,@"cache_suffix xmlns=""http://schemas.microsoft.com/WebPart/v2/DataSource/Runtime""");
				AddPredefinedString(59,@"Content");
				AddPredefinedString(60,@"ConnectionID");
				AddPredefinedString(61,@"http://www.w3.org/2001/XMLSchema");
				AddPredefinedString(62,@"http://www.w3.org/2001/XMLSchema-instance");
				AddPredefinedString(63,@"Normal");
				AddPredefinedString(64,@"Minimized");
				AddPredefinedString(65,@"Default");
				AddPredefinedString(66,@"LeftToRight");
				AddPredefinedString(67,@"RightToLeft");
				AddPredefinedString(68,@"None");
				AddPredefinedString(69,@"Standard");
				AddPredefinedString(70,@"TitleBarOnly");
				AddPredefinedString(71,@"true");
				AddPredefinedString(72,@"false");
				AddPredefinedString(73,@"xsi");
				AddPredefinedString(74,@"xsd");
				AddPredefinedString(75,@"NoDefaultStyle");
				AddPredefinedString(76,@"VerticalAlignment");
				AddPredefinedString(77,@"HorizontalAlignment");
				AddPredefinedString(78,@"BackgroundColor");
				AddPredefinedString(79,@"IsIncludedFilter");
				AddPredefinedString(80,@"XML");
				AddPredefinedString(81,@"XMLLink");
				AddPredefinedString(82,@"HeaderCaption");
				AddPredefinedString(83,@"HeaderTitle");
				AddPredefinedString(84,@"HeaderDescription");
				AddPredefinedString(85,@"Image");
				AddPredefinedString(86,@"ContentHasToken");
				AddPredefinedString(87,@"ExportControlledProperties");
				AddPredefinedString(88,@"SourceType");
				AddPredefinedString(89,@"Fields");
				AddPredefinedString(90,@"http://schemas.microsoft.com/WebPart/v2/ContentEditor");
				AddPredefinedString(91,@"http://schemas.microsoft.com/WebPart/v2/PageViewer");
				AddPredefinedString(92,@"http://schemas.microsoft.com/WebPart/v2/Image");
				AddPredefinedString(93,@"http://schemas.microsoft.com/WebPart/v2/Xml");
				AddPredefinedString(94,@"http://schemas.microsoft.com/WebPart/v2/DataView");
				AddPredefinedString(95,@"http://schemas.microsoft.com/WebPart/v2/ListForm");
				AddPredefinedString(96,@"http://schemas.microsoft.com/WebPart/v2/ListView");
				AddPredefinedString(97,@"http://schemas.microsoft.com/WebPart/v2/PivotView");
				AddPredefinedString(98,@"http://schemas.microsoft.com/WebPart/v2/TitleBar");
				AddPredefinedString(99,@"http://schemas.microsoft.com/WebPart/v2/SimpleForm");
				AddPredefinedString(100,@"http://schemas.microsoft.com/WebPart/v2/Members");
				AddPredefinedString(101,@"CacheDataStorage");
				AddPredefinedString(102,@"CacheDataTimeout");
				AddPredefinedString(103,@"CacheXslStorage");
				AddPredefinedString(104,@"AlternativeText");
				AddPredefinedString(105,@"DataSourceBindings");
				AddPredefinedString(106,@"Template");
				AddPredefinedString(107,@"http://schemas.microsoft.com/WebPart/v3");
				AddPredefinedString(108,@"ID");
				AddPredefinedString(109,@"AttachedPropertiesShared");
				AddPredefinedString(110,@"AttachedPropertiesUser");
				AddPredefinedString(111,@"AllowConnect");
				AddPredefinedString(112,@"AllowEdit");
				AddPredefinedString(113,@"AllowHide");
				AddPredefinedString(114,@"HelpMode");
				AddPredefinedString(115,@"http://schemas.microsoft.com/WebPart/v2/UserTasks");
				AddPredefinedString(116,@"http://schemas.microsoft.com/WebPart/v2/UserDocs");
				AddPredefinedString(117,@"http://schemas.microsoft.com/WebPart/v2/Aggregation");
				AddPredefinedString(118,@"QuerySiteCollection");
				AddPredefinedString(119,@"MaxItemsShown");
				AddPredefinedString(120,@"QueryLastModifiedBy");
				AddPredefinedString(121,@"QueryCreatedBy");
				AddPredefinedString(122,@"QueryCheckedOutBy");
				AddPredefinedString(123,@"DisplayFolderColumn");
				AddPredefinedString(124,@"DisplayItemLinkColumn");
				AddPredefinedString(125,@"TitleUrl");
				AddPredefinedString(126,@"DisplayType");
				AddPredefinedString(127,@"MembershipGroupId");
				AddPredefinedString(128,@"AllowClose");
				AddPredefinedString(129,@"AuthorizationFilter");
				AddPredefinedString(130,@"CatalogIconImageUrl");
				AddPredefinedString(131,@"ChromeState");
				AddPredefinedString(132,@"ChromeType");
				AddPredefinedString(133,@"Direction");
				AddPredefinedString(134,@"ExportMode");
				AddPredefinedString(135,@"HelpUrl");
				AddPredefinedString(136,@"Hidden");
				AddPredefinedString(137,@"ImportErrorMessage");
				AddPredefinedString(138,@"IsClosed");
				AddPredefinedString(139,@"TitleIconImageUrl");
				AddPredefinedString(140,@"ZoneIndex");
				AddPredefinedString(141,@"PersonalizableProperties");
				AddPredefinedString(142,@"NonPersonalizableProperties");
				AddPredefinedString(143,@"IPersonalizableProperties");
				AddPredefinedString(144,@"AttachedProperties");
				AddPredefinedString(145,@"LinkMap");
				AddPredefinedString(146,@"Unknown");
				AddPredefinedString(147,@"ViewContentTypeId");
				AddPredefinedString(148, @"CssStyleSheet");
				AddPredefinedString(149, @"ListName");
			}

			/// <summary>
			/// Fills both directions at once: the array gives token to string, and the hashtable
			/// gives string to entry. A null string leaves the slot untouched.
			/// </summary>
			private static void AddPredefinedString(ushort us, string s)
			{
				if (s != null)
				{
					predefinedStrings[us] = s;
					_table[s] = new StringEntry(s, us);
				}
			}

			/// <summary>
			/// Tokens past the table come back as an empty string rather than throwing; for
			/// example, 4 gives "Title" and 200 gives "".
			/// </summary>
			public string LookupPredefinedString(ushort us)
			{
				if (us >= predefinedStrings.Length)
					return "";
				return predefinedStrings[us];
			}

			/// <summary>
			/// Double-checked insert: the first Get avoids the lock for names already present. The
			/// second Get, under the lock, stops two threads from storing different instances of
			/// the same new name.
			/// </summary>
			public override string Add(string array)
			{	
				string s = Get(array);
				if (null != s)
					return s;

				lock(_table)
				{
					s = Get(array);
					if (null != s)
						return s;
					_table[array] = new StringEntry(array);					
				}
				return array;
			}
		
			/// <summary>
			/// Builds a string from the slice so both overloads share one table and return the same
			/// instance.
			/// </summary>
			public override string Add(char[] array, int offset, int length)
			{
				return Add(new string(array, offset, length));
			}

			/// <summary>
			/// Returns the stored instance, not the argument, which is what makes reference
			/// comparison of names work; it returns null when the name was never added.
			/// </summary>
			public override string Get(string array)
			{
				StringEntry entry = (StringEntry) _table[array];
				return (entry != null) ? entry._s : null;			
			}
		
			public override string Get(char[] array, int offset, int length)
			{
				return Get(new string(array, offset, length));
			}
		}
		
		/// <summary>
		/// Turns a formatter-serialized web part property set into a flat dictionary of property
		/// name to value, and writes such dictionaries out as XML.
		/// </summary>
		private class ObjectCollectionDeserializer
		{
			/// <summary>
			/// Walks the flat object array as a sequence of segments. Each segment is a type code,
			/// a count, then that many objects. The first three slots are version markers and are
			/// never read as segments.
			/// </summary>
			private class ObjectSetIterator
			{				
				public enum SegmentType : byte
				{
					PersonalizableProperties = 0,
					NonPersonalizableProperties = 1,
					IPersonalizableProperties = 2,
					AttachedProperties = 3,
					LinkMap = 4,
					Unknown = 5
				}

				private object[] set;
				/// <summary>
				/// Slots 0 to 2 hold the version markers, so segment parsing starts at slot 3.
				/// </summary>
				private int idx = 3; // Skip the version markers				
				private SegmentType m_type = SegmentType.Unknown;				
				private int m_count;
		        				
				public ObjectSetIterator(object[] collection) 
				{				
					set = collection;
				}

				/// <summary>
				/// Numbers may arrive as boxed ints or strings, so they go through ToString and
				/// Parse; a non-numeric value raises FormatException.
				/// </summary>
				private int GetInt(object value)
				{				
					return int.Parse(value.ToString());
				}

				private short GetShort(object value)
				{				
					return short.Parse(value.ToString());
				}

				public SegmentType SegType
				{
					get
					{
						return m_type;
					}
				}

				/// <summary>
				/// Reads the next segment's type code and leaves idx on its count slot. It returns
				/// false once the array is used up, including when only unknown segments remain.
				/// </summary>
				public bool GetNextSegment()
				{
					if (set != null && idx >= set.Length)
					{
						return false;   // Done with set
					}
					m_type = (SegmentType) GetShort(set[idx++]);
					// Unknown or higher type codes are skipped by their count. For example, with
					// type 7 at slot 3 and count 2 at slot 4, idx becomes 4+1+2 = 7 and the next
					// type code is read from slot 7.
					while (m_type >= SegmentType.Unknown)
					{
						// Ignore unknown segments
						idx = idx + 1 + GetInt(set[idx]); 
						
						if (idx >= set.Length)
						{
							return false;
						}						
						m_type = (SegmentType) GetShort(set[idx++]);
					}
					return true;
				}

				/// <summary>
				/// Returns the current slot and advances; callers must first consume the count with
				/// ObjectCount so idx is past it.
				/// </summary>
				internal object GetNextObject()
				{
					return set[idx++];
				}

				/// <summary>
				/// Consumes the count slot of the current segment. The count is the number of
				/// objects, not of pairs, which is why ConvertObjectSet steps by two.
				/// </summary>
				public int ObjectCount()
				{                    
					m_count = GetInt(set[idx++]);
					return m_count;
				}

				/// <summary>
				/// Jumps over the count slot and all objects it covers without reading them; it
				/// must be called while idx is still on the count slot.
				/// </summary>
				public void SkipSegment()
				{
					idx = idx + 1 + GetInt(set[idx]);
				}
			}
					
			
			/// <summary>
			/// Writes one property element per scalar entry, with the name, the runtime type name
			/// and the ToString value. List values produce nothing, and a null dictionary writes
			/// nothing.
			/// </summary>
			public static void WriteOutProps(Dictionary<string,object> props, XmlTextWriter xmlWriter)
			{
				if (props == null) return;
				foreach (string propName in props.Keys)
				{
					// These two properties are never written out, whatever their value.
					if (propName == "FrameType" || propName == "ImportErrorMessage")
						continue;
					object value = props[propName];
					// Only null and non-list values are written; a value implementing IList is
					// dropped entirely.
					if (value == null || !(value is IList))
					{
						xmlWriter.WriteStartElement("property");
						xmlWriter.WriteAttributeString("name", propName);
						if (value != null) 
						{
					        xmlWriter.WriteAttributeString("type", value.GetType().ToString());
					        xmlWriter.WriteValue(value.ToString());
						}
						else
						{
					        // A null value is written as an empty string typed as System.String,
					        // so readers always see a type attribute.
					        xmlWriter.WriteAttributeString("type", typeof(string).ToString());
					        xmlWriter.WriteValue("");							
						}
						xmlWriter.WriteEndElement();
					}					
				}
			}			
			
			
			/// <summary>
			/// Returns null for null or empty input; otherwise it deserializes the payload and
			/// converts it to a name-to-value dictionary.
			/// </summary>
			public static Dictionary<string, object> DeserializeObjectData(byte[] data)	
			{
				if (data == null || data.Length == 0)
				{
					return null;
				}

				ObjectStateFormatter formatter = new ObjectStateFormatter();
				MemoryStream memStream = new MemoryStream(data);

				// Any bytes before the first 0xFF are consumed so the formatter starts reading at
				// that byte; the data array is indexed directly because ReadByte has already
				// advanced Position.
				while (memStream.Position < memStream.Length && data[memStream.Position] != 255) // read to the first unrelated byte
					memStream.ReadByte();

				object obj = formatter.Deserialize(memStream);
				// The formatter output is expected to be the flat segment array; any other root
				// object makes this cast throw.
				object[] objArray = (object[]) obj;
				Dictionary<string, object> d = ConvertObjectSet(objArray);
				return d;
			}

			/// <summary>
			/// Collects key/value pairs from the four property segment types into one dictionary
			/// and skips link maps. Keys from different segments share one namespace.
			/// </summary>
			private static Dictionary<string, object> ConvertObjectSet(object[] collection) 
			{
				Dictionary<string,object> personal = new Dictionary<string,object>();

				int serializationMinorVersion = 2;
				// Slot 1 carries the minor version and defaults to 2. TryParse writes 0 on
				// failure, so the version is reset to 2 when slot 1 is present but not numeric.
				if (collection.Length >= 2 && collection[1] != null && !int.TryParse(collection[1].ToString(), out serializationMinorVersion)) serializationMinorVersion = 2;

				ObjectSetIterator ss = new ObjectSetIterator(collection);
                				
				while (ss.GetNextSegment()) 
				{
					if (ss.SegType == ObjectSetIterator.SegmentType.PersonalizableProperties 
						|| ss.SegType == ObjectSetIterator.SegmentType.NonPersonalizableProperties 
						|| ss.SegType == ObjectSetIterator.SegmentType.IPersonalizableProperties 
						|| ss.SegType == ObjectSetIterator.SegmentType.AttachedProperties )
					{
						// The count covers keys and values together, so a count of 4 yields two
						// pairs. The loop takes a key then a value each pass.
						for (int n=ss.ObjectCount(); n > 0; n -= 2) 
						{
                            string key = ConvertTokenizedString(ss.GetNextObject(), serializationMinorVersion);
                            object value = ss.GetNextObject();
                            // Dictionary.Add throws ArgumentException if two segments carry the
                            // same property name.
                            personal.Add(key, value);
						}
					}
					else
					{
						ss.SkipSegment();
					}
				}
				return personal;
			}

			/// <summary>
			/// Property names are stored either as a token number into WebPartNameTable or as a
			/// literal name; this turns either form into the name string.
			/// </summary>
			private static string ConvertTokenizedString(object value, int serializationMinorVersion)
			{
                bool success = false;
                int i = -1;

                // A failed parse only means the key is not a token; the exception is swallowed and
                // the literal paths below handle it.
                try
                {
                    i = int.Parse(value.ToString());
                    success = true;
                }
                catch 
                {
                
                }

                // Numeric keys become predefined names, for example 4 becomes "Title".
                // Convert.ToUInt16 throws OverflowException for negative or too-large numbers.
                if (success)
                    return WebPartNameTable.GlobalNameTable().LookupPredefinedString(Convert.ToUInt16(i, System.Globalization.CultureInfo.InvariantCulture));

				// With minor version 2 the formatter may wrap repeated strings in IndexedString,
				// whose Value holds the text. Any other non-string key makes the cast below throw.
				if (serializationMinorVersion == 2 && value is IndexedString)
				{
					return ((IndexedString) value).Value;
				}				
				else
				{
					return (string) value;
				}
			}
		}

		/// <summary>
		/// Forward-only XmlReader over the binary web part stream. Each node starts with a byte
		/// holding an XmlNodeType value. Names are two-byte tokens, or 0xffff followed by a
		/// length-prefixed string. An attribute's value nodes end with a zero (None) byte.
		/// </summary>
		private class CompressedXmlReader : XmlReader
		{
			/// <summary>
			/// One decoded attribute; all of an element's attributes are read eagerly when the
			/// element is read.
			/// </summary>
			private class WebPartXmlAttribute 
			{
				public string localName;
				public string ns;
				public string prefix;
				public string val;
			}
		
			/// <summary>
			/// iAttribute value meaning the reader is positioned on the element itself, not on one
			/// of its attributes.
			/// </summary>
			private const int ATTRIBUTE_NIL = -1;
				
			private ArrayList attributes = new ArrayList();
			
			/// <summary>
			/// Set on EndElement so that the element's namespace scope is popped on the next Read,
			/// not while the end node is current; this keeps NamespaceURI correct for it.
			/// </summary>
			private bool _needToPopScope;
			private BinaryReader br;
			private int depth;
			private bool eof;
			/// <summary>
			/// The global and personal buffers are read one after the other: personal first when
			/// present, then global once the personal root element closes.
			/// </summary>
			private byte[] global;
			private int iAttribute = ATTRIBUTE_NIL;
			private string localName;
			private WebPartNameTable nameTable;
			private string ns;
			private XmlNamespaceManager nsManager;
			private byte[] personal;
			private string text;
			private XmlNodeType type;
			private bool usePersonal;

			/// <summary>
			/// Drives the reader to the end and copies elements, attributes, text, CDATA and end
			/// tags into an XmlTextWriter, returning the accumulated text.
			/// </summary>
			public static string ReadCompressedXML(byte[] personal, byte[] global)
			{
				StringBuilder sb = new StringBuilder();
				XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb));

				XmlDocument doc = new XmlDocument();

				XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
				XmlReader reader = new DBAdapter.CompressedXmlReader(nsManager, personal, global);
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						writer.WriteStartElement(reader.Name, reader.NamespaceURI);
						// AttributeCount is fixed for the element, and MoveToNextAttribute from
						// the element lands on attribute 0 and then steps forward, so each
						// attribute is written once.
						for (int i = 0; i < reader.AttributeCount; i++)
						{
							reader.MoveToNextAttribute();
							writer.WriteAttributeString(reader.Name, reader.Value);
						}
					}
					else if (reader.NodeType == XmlNodeType.Attribute)
					{
						writer.WriteAttributeString(reader.Name, reader.Value);
					}
					else if (reader.NodeType == XmlNodeType.Text)
					{
						writer.WriteString(reader.Value);
					}
					else if (reader.NodeType == XmlNodeType.CDATA)
					{
						writer.WriteCData(reader.Value);
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						writer.WriteEndElement();
					}
				}

				return sb.ToString();
			}

			/// <summary>
			/// Starts on the personal buffer when one is given; otherwise it starts directly on the
			/// global buffer.
			/// </summary>
			public CompressedXmlReader(XmlNamespaceManager nsManager, byte[] personal, byte[] global)
			{
				this.personal = personal;
				this.global = global;
				nameTable = WebPartNameTable.GlobalNameTable();
				this.nsManager = nsManager;
				SetBinaryReader(personal != null);
			}

			public override void Close()
			{
				br.Close();
			}

			public override string GetAttribute(int i)
			{
				throw new NotImplementedException();
			}

			public override string GetAttribute(string name)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Linear match on local name and namespace URI; the prefix is ignored. It returns null
			/// if no attribute matches.
			/// </summary>
			public override string GetAttribute(string name, string ns)
			{
				foreach (WebPartXmlAttribute attr in attributes)
				{
					if (attr.localName == name && attr.ns == ns)
					{
						return attr.val;
					}
				}
				return null;
			}

			/// <summary>
			/// The prefix is atomized through the shared name table before the namespace manager is
			/// asked.
			/// </summary>
			public override string LookupNamespace(string prefix)
			{
				return nsManager.LookupNamespace(nameTable.Get(prefix));
			}

			public override void MoveToAttribute(int i)
			{
				throw new NotImplementedException();
			}

			public override bool MoveToAttribute(string name)
			{
				throw new NotImplementedException();
			}

			public override bool MoveToAttribute(string name, string ns)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Only acts while on an attribute or attribute text; PopToElement restores depth to
			/// the element's level.
			/// </summary>
			public override bool MoveToElement()
			{
				bool rv = false;
				if (iAttribute >= 0)
				{
					PopToElement();
					rv = true;
				}
				return rv;
			}

			/// <summary>
			/// Moving onto an attribute adds one to depth, matching XmlReader's convention that
			/// attributes sit one level below their element. With no attributes the reader stays on
			/// the element.
			/// </summary>
			public override bool MoveToFirstAttribute()
			{
				iAttribute = ATTRIBUTE_NIL;
				if (type == XmlNodeType.Element)
				{
					while (attributes.Count > 0)
					{
						depth++;
						type = XmlNodeType.Attribute;
						iAttribute = 0;
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// From the element this behaves like MoveToFirstAttribute. From attribute text it
			/// first climbs back to the attribute, then moves on to the next one if there is one.
			/// </summary>
			public override bool MoveToNextAttribute()
			{
				switch (type)
				{
					case XmlNodeType.Element:
			    		return MoveToFirstAttribute();

					// Being on Text here means attribute value text from ReadAttributeValue, which
					// is one level deeper than the attribute.
					case XmlNodeType.Text:
						depth--;
						type = XmlNodeType.Attribute;
						goto case XmlNodeType.Attribute;
					
					case XmlNodeType.Attribute:
						if (iAttribute + 1 < attributes.Count)
						{
							iAttribute++;
							return true;
						}
						break;
				}
				return false;				
			}

			/// <summary>
			/// Peeks without consuming, so ReadAttributes can stop at the first node that is not an
			/// attribute; at end of stream the peek gives -1, which matches no node type.
			/// </summary>
			private XmlNodeType PeekNodeType()
			{
				return (XmlNodeType) br.PeekChar();			
			}

			/// <summary>
			/// Undoes the depth added by attribute navigation: 1 from an attribute and 2 from
			/// attribute text.
			/// </summary>
			private void PopToElement()
			{
				switch (type)
				{
					case XmlNodeType.Attribute:
						depth--;
						break;

					case XmlNodeType.Text:
						depth -= 2;
						break;
				}
				type = XmlNodeType.Element;
			}
			
			/// <summary>
			/// Reads one node from the current buffer. It applies the deferred scope pop or leaves
			/// attribute mode first. It returns false only after eof has been set by the final root
			/// close.
			/// </summary>
			public override bool Read()
			{				
				if (eof)
					return false;
				if (_needToPopScope)
				{
					_needToPopScope = false;
					nsManager.PopScope();
				}
				else
				{
					// Reading on from an attribute means the element's attributes are done, so
					// depth is restored and the list is cleared for the next element.
					if (iAttribute >= 0)
					{
						// We must be moving out of attribute nodes, so update
						// position and clear attributes
						PopToElement();						
						iAttribute = ATTRIBUTE_NIL;
						attributes.Clear();
					}
				}
				
				XmlNodeType nextType = (XmlNodeType) br.ReadByte();				
				switch (nextType)
				{
					// Each element opens its own namespace scope, and a non-empty namespace token
					// becomes the default namespace for that scope.
					case XmlNodeType.Element:
			    		nsManager.PushScope();
						localName = ReadPredefinedString();
						ns = ReadPredefinedString();
						if (ns.Length > 0)
						{
							nsManager.AddNamespace(string.Empty, ns);
						}
						text = null;
						depth++;
						ReadAttributes();						
						break;

					case XmlNodeType.Text:
						text = ReadPredefinedString(false);
						break;

					case XmlNodeType.CDATA:
						text = ReadPredefinedString(false);
						break;

					// Depth 0 means the root element of the current buffer has just closed.
					case XmlNodeType.EndElement:
						depth--;
						_needToPopScope = true;
						// After the personal root closes, the global buffer is opened and reading
						// continues there. Only when no further buffer remains does eof become set
						// and later Reads return false.
						if (depth == 0)
						{
							br = null;
							if (this.usePersonal && global != null)
							{
								type = XmlNodeType.None;
								SetBinaryReader(false);
								MoveToContent();
								Read();
								nextType = type;
								break;
							}
							eof = true;
						}
						break;
				}				
				// ReadAttributes calls Read recursively and overwrites type, so type is reset here
				// from the byte read at the start of this call.
				type = nextType;
				return true;
			}
		
			/// <summary>
			/// Reads every attribute record that follows an element header. Each value is read
			/// through nested Read calls until the zero terminator.
			/// </summary>
			private void ReadAttributes()
			{
				attributes.Clear();
				while (PeekNodeType() == XmlNodeType.Attribute)
				{
					br.ReadByte(); // read and discard attribute type				
					WebPartXmlAttribute attr = new WebPartXmlAttribute();
					attr.prefix = ReadPredefinedString();
					attr.localName = ReadPredefinedString();
					attr.ns = ReadPredefinedString();

	                // The last Text or CDATA node read before the zero byte becomes the value;
	                // with no text node the value stays null.
	                text = null;
					while (Read() && type != 0);
	                
	                attr.val = text;
					// xmlns-prefixed attributes also declare their namespace in the element's
					// newly pushed scope.
					if (attr.prefix == "xmlns")
					{
						nsManager.AddNamespace(attr.localName, attr.val);
					}
					attributes.Add(attr);
				}
				iAttribute = ATTRIBUTE_NIL;
			}
			
			/// <summary>
			/// Moves from an attribute down to its value as a Text node, one level deeper; Value
			/// then returns the attribute's value.
			/// </summary>
			public override bool ReadAttributeValue()
			{
				bool rv = false;
				if (type == XmlNodeType.Attribute)
				{
					depth++;
					type = XmlNodeType.Text;
					rv = true;
				}
				return rv;
			}
			
			public override string ReadInnerXml()
			{
				throw new NotImplementedException();
			}

			public override string ReadOuterXml()
			{
				throw new NotImplementedException();
			}

			private string ReadPredefinedString()
			{
				return ReadPredefinedString(true);
			}

			/// <summary>
			/// Token 0xffff means an inline length-prefixed string follows; any other value is
			/// looked up in the predefined table. Text content passes false so that values do not
			/// fill the shared name table.
			/// </summary>
			private string ReadPredefinedString(bool addToNameTable)
			{
				string rv = null;
				ushort idx = (ushort) br.ReadUInt16();
				if (idx != 0xffff)
				{
					rv = nameTable.LookupPredefinedString(idx);
					if (rv != null)
					{
						return rv;
					}

					if (idx == 97)
					{
						return "http://schemas.microsoft.com/WebPart/v2/PivotView";
					}
						
					if (idx == 49)
					{
						return "CaptureMethod";
					}
				}
				else
				{
					// Inline names are atomized so later comparisons against table strings can
					// match by reference.
					if (addToNameTable)
						return nameTable.Add(br.ReadString());
					else
						return br.ReadString();
				}
				return rv;
			}

		    /// <summary>
		    /// Concatenates text nodes up to the next end element, stopping early if the stream
		    /// ends.
		    /// </summary>
		    public override string ReadString()
		    {
				string concat = "";
			    while (type != XmlNodeType.EndElement)
			    {
				    if (type == XmlNodeType.Text)
				    {
					    concat += text;
				    }
				    
				    if (!Read())
				    {
					    return concat;
				    }
			    }
			    
			    return concat;
		    }

			public override void ResolveEntity()
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Opens a fresh BinaryReader over the chosen buffer and records which buffer is
			/// active, which Read checks when the root element closes.
			/// </summary>
			private void SetBinaryReader(bool usePersonal)
			{
				byte[] data = personal;
				this.usePersonal = usePersonal;
				if (!usePersonal)
				{
					data = global;
				}
				br = new BinaryReader(new MemoryStream(data));
			}

			public override int AttributeCount
			{
				get
				{
					return attributes.Count;
				}
			}

			public override string BaseURI
			{
				get
				{
					return string.Empty;
				}
			}

			public override int Depth
			{
				get
				{
					return depth;
				}
			}

			public override bool EOF
			{
				get
				{
					return eof;
				}
			}


			public override bool HasValue
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			public override bool IsDefault
			{
				get
				{
					return false;
				}
			}

			public override bool IsEmptyElement
			{
				get
				{
					return false;
				}
			}

			public override string this[string name]
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			public override string this[int i]
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			public override string this[string name, string ns]
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			public override string LocalName
			{
				get
				{
					switch (type)
					{
						case XmlNodeType.Element:
							return localName;

						case XmlNodeType.Attribute:
							return ((WebPartXmlAttribute) attributes[iAttribute]).localName;

						default:
							return null;
					}
				}
			}

			/// <summary>
			/// Only attributes carry a prefix, so elements always report their local name alone.
			/// </summary>
			public override string Name
			{
				get
				{
					if (Prefix.Length > 0)
					{
						return Prefix + ":" + LocalName;
					}
					return LocalName;
				}
			}

			/// <summary>
			/// Uses an explicit namespace first, then the namespace bound to the attribute's
			/// prefix, then the default namespace of the current scope.
			/// </summary>
			public override string NamespaceURI
			{
				get
				{
					string ret = string.Empty;
					switch (type)
					{
						case XmlNodeType.Element:
							ret = ns;
							break;

						case XmlNodeType.Attribute:
							ret = ((WebPartXmlAttribute) attributes[iAttribute]).ns;
							break;
					}

					if (ret.Length > 0)
					{
						return ret;
					}
					if (Prefix.Length > 0)
					{
						return LookupNamespace(Prefix);
					}
					return nsManager.DefaultNamespace;
				}
			}

			public override XmlNameTable NameTable
			{
				get
				{
					return nameTable;
				}
			}

			public override XmlNodeType NodeType
			{
				get
				{
					return type;
				}
			}

			public override string Prefix
			{
				get
				{
					if (type == XmlNodeType.Attribute)
					{
						return ((WebPartXmlAttribute) attributes[iAttribute]).prefix;
					}
					return string.Empty;
				}
			}

			public override char QuoteChar
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			/// <summary>
			/// Never reports Initial, Error or Closed; the reader is Interactive until the last
			/// buffer's root element has closed.
			/// </summary>
			public override ReadState ReadState
			{
				get
				{
					if (eof)
					{
						return ReadState.EndOfFile;
					}
					return ReadState.Interactive;
				}
			}

			/// <summary>
			/// On attribute text the attribute's value is returned, not the last text read; CDATA
			/// text has its wrapper removed before it is returned.
			/// </summary>
			public override string Value
			{
				get
				{                          
					switch (type)
					{
						case XmlNodeType.Element:
							return text;

						case XmlNodeType.Attribute:
							return ((WebPartXmlAttribute) attributes[iAttribute]).val;

						case XmlNodeType.Text:
							if (iAttribute >= 0)
							{
								return ((WebPartXmlAttribute) attributes[iAttribute]).val; 
							}
							return text;

						case XmlNodeType.CDATA:
							// For example, "<![CDATA[abc]]>" has length 15, so Substring(9, 15 -
							// 12) gives "abc"; text is overwritten, so the stripped form is kept.
							if (text.StartsWith("<![CDATA[") && text.EndsWith("]]>"))
							{
								text = text.Substring(9, text.Length - (9 + 3));
							}
							break;

						default:
							return null;
					}
					return text;
				}
			}

			public override string XmlLang
			{
				get
				{
					throw new NotImplementedException();
				}
			}

			public override XmlSpace XmlSpace
			{
				get
				{
					throw new NotImplementedException();
				}
			}
		}

        #region SP Exported Classes

        /// <summary>
        /// Bit flags that combine; for example, 0x05 means OnlyAllowMembersViewMembership together
        /// with AllowRequestToJoinLeave.
        /// </summary>
        [Flags]
        public enum GroupFlags : long
        {
            OnlyAllowMembersViewMembership = 0x01,
            AllowMembersEditMembership = 0x02,
            AllowRequestToJoinLeave = 0x04,
            AutoAcceptRequestToJoinLeave = 0x08,
        }

        /// <summary>
        /// Recursive, 0x201000, is FilesOnly (0x200000) combined with RecursiveAll (0x1000), so
        /// tests on single bits see both.
        /// </summary>
        public enum SPViewScope
        {
            /// <summary>
            /// The view includes the folders and items in the current folder only. This is the default value.
            /// </summary>
            Default = 0,

            /// <summary>
            /// The view includes files in the current folder and files in all subfolders.	
            /// </summary>
            Recursive = 0x201000,

            /// <summary>
            /// The view includes all folders and files
            /// </summary>
            RecursiveAll = 0x1000,

            FilesOnly = 0x200000
        }

        public enum SPViewSetting
        {
            /// <summary>
            /// The view is for mobile device access.
            /// </summary>
            MobileView = 0x800000,

            MobileDefaultView = 0x1000000
        }

        /// <summary>
        /// Recurrence, 0x2001, includes the Html bit 0x1, so a bit test for Html also matches
        /// recurrence views.
        /// </summary>
        public enum SPViewType
        {
            Calendar = 0x80000, //eventdatalistview calendar
            /// <summary>
            /// The view has a chart. SPView.RowLimit must be 0 for this view.
            /// </summary>
            Chart = 0x20000,
            /// <summary>
            /// The view has a Gantt chart. This view type is available in Microsoft Office Project Server only.
            /// </summary>
            Gantt = 0x4000000, //taskdatalistview gantt
            /// <summary>
            /// The view has a datasheet.
            /// </summary>
            Grid = 0x800,
            /// <summary>
            /// The view has a standard HTML format.
            /// </summary>
            Html = 0x1,
            /// <summary>
            /// The view is an event view to display a recurring event. SPView.RowLimit must be 0 for this view.
            /// </summary>
            Recurrence = 0x2001,
        }

        #endregion

        /// <summary>
        /// Each named value is a single bit of a 32-bit site flags word, so several can be set at
        /// once and tested with a bitwise AND.
        /// </summary>
        internal enum SitesBitFlags : uint
        {
            bandwidthLock = 0x00000010,
            bandwidthLockMsgSent = 0x00000100,
            bandwidthWarningSent = 0x00000800,
            diskLock = 0x00000008,
            diskLockMsgSent = 0x00000080,
            diskWarningSent = 0x00000400,
            emailDisabled = 0x00004000,
            hasSiteScopedUserCustomActions = 0x01000000,
            httpsHostHeaderSiteUrlScheme = 0x20000000,
            /// <summary>
            /// All 32 bits set, so a bitwise test against Invalid reports every other flag as
            /// present.
            /// </summary>
            Invalid = 0xFFFFFFFF,
            mayHaveSiteAlerts = 0x00008000,
            nonpaymentLock = 0x00000020,
            otherLock = 0x00000004,
            prescanned = 0x00040000,
            readLock = 0x00000002,
            readOnlyLock = 0x00020000,
            recycleBinDisabled = 0x00001000,
            resourceMaxLock = 0x00800000,
            resourceMaxSent = 0x00400000,
            resourceWarnSent = 0x00200000,
            syndicationDisabled = 0x00002000,
            tenantAdministrationSite = 0x08000000,
            trimAuditLog = 0x00010000,
            uiVersionConfigurationEnabled = 0x02000000,
            userAccountRestriction = 0x00080000,
            userDefinedWorkflowsDisabled = 0x10000000,
            userLockMsgSent = 0x00000200,
            userSolutionActivated = 0x00100000,
            violationLock = 0x00000040,
            writeLock = 0x00000001
        }
        
        #endregion
    }
}
