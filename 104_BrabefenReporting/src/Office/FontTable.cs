namespace Brabefen.Reporting.Office
{
    public class FontTable
         : OfficeDocPart
    {
        private const string ROOT_RELATIONSHIPS = "Brabefen.Reporting.OfficeDocModel.Resources.word.fontTable.xml";
        private const string ROOT_RELATIONSHIPS_RELATIVE_PATH = "word\\fontTable.xml";
        public const string RELATIONSHIP_TYPE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/fontTable";
        public const string CONTENT_TYPE = "application/vnd.openxmlformats-officedocument.wordprocessingml.fontTable+xml";

        public FontTable()
        { }

        /// <summary>
        /// The root relationships file.  Contains core package relationships to document, core properties, and other items at the package level.
        /// </summary>
        public override string EmbeddedResource
        {
            get
            {
                return ROOT_RELATIONSHIPS;
            }
        }

        /// <summary>
        /// The relative location within the package of this item
        /// </summary>
        public override string RelativePath
        {
            get
            {
                return ROOT_RELATIONSHIPS_RELATIVE_PATH;
            }
        }

        /// <summary>
        /// The relationship type of this resource
        /// </summary>
        public override string RelationshipType
        {
            get
            {
                return RELATIONSHIP_TYPE;
            }
        }

        /// <summary>
        /// The content type
        /// </summary>
        public override string ContentType
        {
            get
            {
                return CONTENT_TYPE;
            }
        }
    }//end of FontTable class
}//end of namespace Brabefen.Reporting.Office
