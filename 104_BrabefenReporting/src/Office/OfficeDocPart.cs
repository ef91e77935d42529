/*
 * Base for parts of an Office document whose XML is kept in an XmlDocument, loaded on first use
 * from the manifest resource named by EmbeddedResource. ToXML(XmlWriter) saves that document, and
 * the parameterless ToXML captures the same output as a UTF-8 string.
 */
using Brabefen;
using Brabefen.Data;
using Brabefen.IO;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Brabefen.Reporting.Office
{
	public abstract class OfficeDocPart : IXmlable
	{
		private XmlDocument m_xmlDoc;
		public abstract string ContentType
		{
			get;
		}

		public abstract string EmbeddedResource
		{
			get;
		}

		public abstract string RelationshipType
		{
			get;
		}

		public abstract string RelativePath
		{
			get;
		}

		protected XmlDocument XmlDoc
		{
			get
			{
				// The resource is read only on first access; assigning XmlDoc replaces the loaded
				// document.
				if (this.m_xmlDoc == null)
				{
					this.m_xmlDoc = new XmlDocument();
					using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(this.EmbeddedResource))
					{
						this.m_xmlDoc.Load(manifestResourceStream);
					}
				}
				return this.m_xmlDoc;
			}
			set
			{
				this.m_xmlDoc = value;
			}
		}

		protected OfficeDocPart()
		{
		}

		public virtual bool IsContentEqual(object obj)
		{
			if (!(obj is OfficeDocPart))
			{
				return false;
			}
			// Parts count as equal when their RelativePath matches; nothing else is compared.
			return this.RelativePath == ((OfficeDocPart)obj).RelativePath;
		}

		public string ToXML()
		{
			string xml;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8))
				{
					using (OfficeXmlWriter officeXmlWriter = new OfficeXmlWriter(memoryStream))
					{
						this.ToXML(officeXmlWriter);
						// The stream is rewound after writing so ReadToEnd starts at the first
						// byte written.
						memoryStream.Position = 0;
						xml = streamReader.ReadToEnd();
					}
				}
			}
			return xml;
		}

		public virtual void ToXML(XmlWriter xmlWriter)
		{
			this.XmlDoc.Save(xmlWriter);
		}
	}
}
