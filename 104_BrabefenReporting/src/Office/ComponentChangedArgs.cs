namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// Class which packs the arguments for an Doc Change event (includes the old value and a new value
    /// </summary>
    public class ComponentChangedArgs
    {
        private IDocComponent m_OldDocComponent;

        public IDocComponent OldDocComponent
        {
            get { return m_OldDocComponent; }
        }
        private IDocComponent m_NewDocComponent;

        public IDocComponent NewDocComponent
        {
            get { return m_NewDocComponent; }
        }
        private ChangeType m_changeType;

        public ChangeType ChangeType
        {
            get { return m_changeType; }
        }
        /// <summary>
        /// Constructs a new ComponentChangedArgs object
        /// </summary>
        /// <param name="newDoc"> The new Doc Component </param>
        /// <param name="oldDoc"> The old Doc Component </param>
        /// <param name="pieceChangeType"> The change type. </param>
        public ComponentChangedArgs(IDocComponent newDoc, IDocComponent oldDoc, ChangeType pieceChangeType)
        {
            m_NewDocComponent = newDoc;
            m_OldDocComponent = oldDoc;
            m_changeType = pieceChangeType;
        }
    }//end of ComponentChangedArgs
}//end of namespace Brabefen.Reporting.Office
