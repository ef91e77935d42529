namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// Represents the root rels directory of the Chart archive.
    /// </summary>
    public class ChartRelationship : OfficeDocPart
    {
        private const string ROOT_RELATIONSHIPS = "Brabefen.Reporting.OfficeDocModel.Resources.word.charts._rels.chart1.xml.rels";
        private const string ROOT_RELATIONSHIPS_RELATIVE_PATH = "word\\charts\\_rels\\chart1.xml.rels";
        private const string CONTENT_TYPE = "application/vnd.openxmlformats-package.relationships+xml";
        private const string RELATIONSHIP_TYPE = "";

        #region Constructor / Destructor
        /// <summary>
        /// constructor
        /// </summary>
        public ChartRelationship()
        {
        }
        #endregion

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

    }//end of ChartRelationships class
}//end of namespace Brabefen.Reporting.Office
