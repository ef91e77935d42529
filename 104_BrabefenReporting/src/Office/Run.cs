/*
 * Builds run-level WordprocessingML markup: plain or formatted text, hyperlinks and page breaks.
 * Run fills the four OfficeDocPart descriptors with empty strings and adds a ToXML overload that
 * takes the document's DocRelationships along with the writer. TextRun writes one w:r element
 * holding optional run properties, an optional line break and the text. Hyperlink wraps that same
 * output in w:hyperlink, whose r:id comes from looking up its Target in DocRelationships.
 * PageBreak writes a run holding only a page break.
 */
using System.Xml;

namespace Brabefen.Reporting.Office
{
    public abstract class Run : OfficeDocPart
    {
        /// <summary>
        /// All four descriptors return empty strings here, so IsContentEqual sees any two runs
        /// without an override as equal. Hyperlink overrides RelativePath and RelationshipType.
        /// </summary>
        public override string EmbeddedResource
        {
            get
            {
                return string.Empty;
            }
        }

        public override string RelativePath
        {
            get
            {
                return string.Empty;
            }
        }

        public override string RelationshipType
        {
            get
            {
                return string.Empty;
            }
        }

        public override string ContentType
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Subclasses write their markup here; docRelation lets a run look up relationship ids, as
        /// Hyperlink does.
        /// </summary>
        public abstract void ToXML(DocRelationships docRelation, XmlWriter writer);

        /// <summary>
        /// A plain upcast that returns the same object typed as its base class.
        /// </summary>
        public static OfficeDocPart ConvertToOfficeDocPart(Run run)
        {
            return run;
        }
    }

    public class TextRun : Run
    {
        private string m_sText;

        private bool m_bItalic;

        private bool m_bBold;

        private bool m_bUnderline;

        private bool m_bNewLine;

        /// <summary>
        /// Style id written to w:rStyle; when null or empty, none is written.
        /// </summary>
        private string m_sStyle;

        /// <summary>
        /// Font size written to w:sz; when 0 or less, no size is written.
        /// </summary>
        private int m_iSize;

        public TextRun()
        {
            m_sText = string.Empty;
        }

        /// <summary>
        /// Leaves all formatting off, with Size 0 and Style null.
        /// </summary>
        public TextRun(string sContent)
        {
            m_sText = sContent;
        }

        /// <summary>
        /// Sets the values through the property setters; Style and Size keep their defaults.
        /// </summary>
        public TextRun(string sContent, bool bisBold, bool bisItalic, bool bisUnderline, bool bOnNewLine )
        {
            Text = sContent;
            IsBold = bisBold;
            IsItalic = bisItalic;
            IsUnderline = bisUnderline;
            OnNewLine = bOnNewLine;
        }

        public string Text
        {
            get
            {
                return m_sText;
            }
            set
            {
                m_sText = value;
            }
        }

        public bool IsItalic
        {
            get
            {
                return m_bItalic;
            }
            set
            {
                m_bItalic = value;
            }
        }

        public bool IsBold
        {
            get
            {
                return m_bBold;
            }
            set
            {
                m_bBold = value;
            }
        }

        public bool IsUnderline
        {
            get
            {
                return m_bUnderline;
            }
            set
            {
                m_bUnderline = value;
            }
        }

        public bool OnNewLine
        {
            get
            {
                return m_bNewLine;
            }
            set
            {
                m_bNewLine = value;
            }
        }

        public string Style
        {
            get
            {
                return m_sStyle;
            }
            set
            {
                m_sStyle = value;
            }
        }

        public int Size
        {
            get
            {
                return m_iSize;
            }
            set
            {
                m_iSize = value;
            }
        }

        /// <summary>
        /// This empty override means the single-argument ToXML writes nothing for a text run, so
        /// its markup comes only from the two-argument overload.
        /// </summary>
        public override void ToXML(XmlWriter xmlWriter)
        {}

        public override void ToXML(DocRelationships docRelation, XmlWriter writer)
        {

            writer.WriteStartElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

            // w:rPr is written only when some formatting applies, so a plain run is just w:r
            // around w:t. For example, TextRun("Hi") writes no rPr.
            if ( IsBold || IsUnderline || IsItalic || !string.IsNullOrEmpty(Style) || Size > 0 )
            {
                writer.WriteStartElement("w", "rPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                if (!string.IsNullOrEmpty(Style))
                {
                    // Style 
                    writer.WriteStartElement("w", "rStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    writer.WriteAttributeString("w", "val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", Style );
                    writer.WriteEndElement();
                }

                if (Size > 0)
                {
                    // Size
                    writer.WriteStartElement("w", "sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // WordprocessingML counts w:sz in half-points, so Size 24 renders as 12 pt.
                    writer.WriteAttributeString("w", "val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", Size.ToString());
                    writer.WriteEndElement();
                }

                if (IsBold)
                {
                    // Bold?
                    writer.WriteElementString("w", "b", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", string.Empty);
                }

                if (IsItalic)
                {
                    writer.WriteElementString("w", "i", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", string.Empty);
                }

                if (IsUnderline)
                {
                    // Underscore?
                    writer.WriteStartElement("w", "u", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // The value "single" selects a single-line underline.
                    writer.WriteAttributeString("w", "val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single" );
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // The w:br is written before w:t inside the same run, so the break comes ahead of this
            // run's text.
            if (OnNewLine)
            {
                // Start on a new line 
                writer.WriteElementString("w", "br", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", string.Empty);
            }

            // Text
            writer.WriteStartElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            // xml:space="preserve" keeps leading and trailing spaces in Text, which XML consumers
            // may otherwise discard.
            writer.WriteAttributeString("xml", "space", null, "preserve");
            writer.WriteString(Text);
            writer.WriteEndElement();

            // Closes the w:r opened at the start of this method.
            writer.WriteEndElement();
        }
        
    }

    public class Hyperlink : TextRun
    {
        public const string RELATIONSHIP_TYPE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink" ;

        // Linked URL
        private string m_sTarget;

        /// <summary>
        /// The target string doubles as the visible text.
        /// </summary>
        public Hyperlink(string sTarget) : base (sTarget )
        {
            m_sTarget = sTarget;

            // Set it to the hyperlink style!
            Style = "Hyperlink";
        }

        public Hyperlink(string sText, string sTarget) : base(sText)
        {
            m_sTarget = sTarget ;

            // Set it to the hyperlink style!
            Style = "Hyperlink"; 
        }

        public string Target
        {
            get
            {
                return m_sTarget;
            }
            set
            {
                m_sTarget = value;
            }
        }

        /// <summary>
        /// Target serves as RelativePath, so IsContentEqual treats hyperlinks with the same Target
        /// as equal.
        /// </summary>
        public override string RelativePath
        {
            get
            {
                return this.Target;
            }
        }

        public override string RelationshipType
        {
            get
            {
                return RELATIONSHIP_TYPE;
            }
        }

        public override string ContentType
        {
            get
            {
                return string.Empty;
            }
        }

        public override string EmbeddedResource
        {
            get
            {
                return string.Empty;
            }
        }

        public override void ToXML(DocRelationships docRelation, XmlWriter writer)
        {
            // The relationship id is found in docRelation by Target and written as "rId" followed
            // by the number; for example, 3 becomes "rId3".
            int iRid = docRelation.GetRIDByTarget(Target);

            writer.WriteStartElement("w", "hyperlink", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                writer.WriteAttributeString("r", "id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", "rId" + iRid);
                writer.WriteAttributeString("w", "history", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "1");

                // Reuses the TextRun output, styled "Hyperlink" by the constructor, as the content
                // of w:hyperlink.
                base.ToXML(docRelation, writer);

            writer.WriteEndElement();
        }
    }

    public class PageBreak : Run
    {
        public PageBreak()
        {
        }

        public override void ToXML(DocRelationships docRelation, XmlWriter writer)
        {
            writer.WriteStartElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

            writer.WriteStartElement("w", "br", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            // type="page" makes the break a page break rather than a line break; the run holds no
            // text.
            writer.WriteAttributeString("w", "type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "page");

            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }
}
