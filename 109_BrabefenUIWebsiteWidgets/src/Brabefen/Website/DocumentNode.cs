using Brabefen.Explorer;
using Brabefen.Metabase;

namespace Brabefen.Website
{
    /// <summary>A web document in the explorer: the node of one record of a website workspace.</summary>
    public class DocumentNode : ListItem
    {
        private readonly Record m_record;

        public DocumentNode(Record record)
        {
            m_record = record;
            Name = record.Name;
            Parent = record.ParentWorkspace;
        }

        public override Record Record
        {
            get { return m_record; }
        }

        public override string Url
        {
            get { return m_record.SourceURL.AbsoluteUrl; }
            set { }
        }
    }
}
